// Accessor for the string resource App.ButtonMigration.Resources; the resource is not in this repository, so each member returns null.

namespace App.ButtonMigration
{
    internal static class Resources
    {
        static readonly Localization.ResourceText resources = new Localization.ResourceText("App.ButtonMigration.Resources");

        static string Read(string name) => resources.Read(name);

        public static string NavigationExecuteActiveFormError1 => Read(nameof(NavigationExecuteActiveFormError1));
        public static string NavigationExecuteActiveFormError1_0 => Read(nameof(NavigationExecuteActiveFormError1_0));
        public static string NavigationExecuteActiveFormError1_1 => Read(nameof(NavigationExecuteActiveFormError1_1));
        public static string NavigationExecuteActiveFormError1_2 => Read(nameof(NavigationExecuteActiveFormError1_2));
        public static string NavigationExecuteActiveFormError2 => Read(nameof(NavigationExecuteActiveFormError2));
        public static string NavigationExecuteActiveFormDebug1 => Read(nameof(NavigationExecuteActiveFormDebug1));
        public static string NavigationExecuteActiveFormDebug2 => Read(nameof(NavigationExecuteActiveFormDebug2));
        public static string NavigationExecuteActiveFormWith => Read(nameof(NavigationExecuteActiveFormWith));
        public static string NavigationExecuteActiveFormWithClause => Read(nameof(NavigationExecuteActiveFormWithClause));
        public static string NavigationExecuteActiveFormSelect => Read(nameof(NavigationExecuteActiveFormSelect));
        public static string NavigationExecuteActiveFormNonEmpty => Read(nameof(NavigationExecuteActiveFormNonEmpty));
        public static string NavigationExecuteActiveFormDrillDownSet3 => Read(nameof(NavigationExecuteActiveFormDrillDownSet3));
        public static string NavigationExecuteActiveFormDrillDownSet1 => Read(nameof(NavigationExecuteActiveFormDrillDownSet1));
        public static string NavigationExecuteActiveFormDrillDownSet2 => Read(nameof(NavigationExecuteActiveFormDrillDownSet2));
        public static string NavigationExecuteActiveFormDrillDownFrom => Read(nameof(NavigationExecuteActiveFormDrillDownFrom));
        public static string NavigationExecuteActiveFormDrillDownWhere => Read(nameof(NavigationExecuteActiveFormDrillDownWhere));
        public static string NavigationExecuteActiveFormDrillDownWhereClause => Read(nameof(NavigationExecuteActiveFormDrillDownWhereClause));
        public static string CloseBracket => Read(nameof(CloseBracket));
        public static string NavigationExecuteActiveFormDebug3 => Read(nameof(NavigationExecuteActiveFormDebug3));
        public static string NavigationExecuteActiveFormTrace1 => Read(nameof(NavigationExecuteActiveFormTrace1));
        public static string NavigationExecuteActiveFormDebug4 => Read(nameof(NavigationExecuteActiveFormDebug4));
        public static string NavigationExecuteActiveFormError4 => Read(nameof(NavigationExecuteActiveFormError4));
        public static string NavigationExecuteActiveFormFormatRange1 => Read(nameof(NavigationExecuteActiveFormFormatRange1));
        public static string NavigationExecuteActiveFormDebug5 => Read(nameof(NavigationExecuteActiveFormDebug5));
        public static string NavigationExecuteActiveFormOrigin => Read(nameof(NavigationExecuteActiveFormOrigin));
        public static string NavigationExecuteActiveFormNumberFormat => Read(nameof(NavigationExecuteActiveFormNumberFormat));
        public static string NavigationExecuteActiveFormFormatted => Read(nameof(NavigationExecuteActiveFormFormatted));
        public static string NavigationExecuteActiveFormTitle => Read(nameof(NavigationExecuteActiveFormTitle));
        public static string NavigationExecuteActiveFormDebug6 => Read(nameof(NavigationExecuteActiveFormDebug6));
        public static string NavigationExecuteActiveFormCellKey => Read(nameof(NavigationExecuteActiveFormCellKey));
        public static string NavigationExecuteActiveFormError5 => Read(nameof(NavigationExecuteActiveFormError5));
        public static string NavigationExecuteActiveFormTitle2Start => Read(nameof(NavigationExecuteActiveFormTitle2Start));
        public static string NavigationExecuteActiveFormTitle2Set2 => Read(nameof(NavigationExecuteActiveFormTitle2Set2));
        public static string NavigationExecuteActiveFormTitle2Set1 => Read(nameof(NavigationExecuteActiveFormTitle2Set1));
        public static string NavigationExecuteActiveFormTitle23Set1 => Read(nameof(NavigationExecuteActiveFormTitle23Set1));
        public static string NavigationExecuteActiveFormTitle24Set1 => Read(nameof(NavigationExecuteActiveFormTitle24Set1));
        public static string NavigationExecuteActiveFormDebug7 => Read(nameof(NavigationExecuteActiveFormDebug7));
        public static string NavigationExecuteActiveFormDebug8 => Read(nameof(NavigationExecuteActiveFormDebug8));
        public static string NavigationExecuteActiveFormDebug9 => Read(nameof(NavigationExecuteActiveFormDebug9));
        public static string NavigationExecuteActiveFormDebug10 => Read(nameof(NavigationExecuteActiveFormDebug10));
        public static string NavigationExecuteActiveForm2Error1 => Read(nameof(NavigationExecuteActiveForm2Error1));

        internal static class Constants
        {
            static readonly Localization.ResourceText resources = new Localization.ResourceText("App.ButtonMigration.Resources.Constants");

            static string Read(string name) => resources.Read(name);

            public static string ConstantNull => Read(nameof(ConstantNull));
            public static string ConstantIndentLevels => Read(nameof(ConstantIndentLevels));
            public static string ConstantIndentLevelCleared => Read(nameof(ConstantIndentLevelCleared));
            public static string ConstantText => Read(nameof(ConstantText));
            public static string ConstantNumber => Read(nameof(ConstantNumber));
            public static string ConstantString => Read(nameof(ConstantString));
        }
    }
}
