// Accessor for the string resource Pelbedex.TM1.AI.Tools.Slice.GlobalResources; the resource is not in this repository, so each member returns null.

namespace Pelbedex.TM1.AI.Tools.Slice
{
    internal static class GlobalResources
    {
        static readonly Localization.ResourceText resources = new Localization.ResourceText("Pelbedex.TM1.AI.Tools.Slice.GlobalResources");

        static string Read(string name) => resources.Read(name);

        public static string Label_CategorySlice => Read(nameof(Label_CategorySlice));
        public static string Label_listReportTitles => Read(nameof(Label_listReportTitles));
        public static string Label_crossDrillReport => Read(nameof(Label_crossDrillReport));
        public static string Msg_noActiveForm => Read(nameof(Msg_noActiveForm));
        public static string Msg_specifyTitle => Read(nameof(Msg_specifyTitle));
        public static string Msg_noActiveFormCross => Read(nameof(Msg_noActiveFormCross));
        public static string Text_commaSep => Read(nameof(Text_commaSep));
        public static string Text_none => Read(nameof(Text_none));
        public static string Msg_useListDrillthroughs => Read(nameof(Msg_useListDrillthroughs));
        public static string Msg_selectCell => Read(nameof(Msg_selectCell));
        public static string Msg_noDataRange => Read(nameof(Msg_noDataRange));
        public static string Msg_selectTitleRow => Read(nameof(Msg_selectTitleRow));
        public static string Msg_crossDrilled => Read(nameof(Msg_crossDrilled));
        public static string Msg_crossDrilled2 => Read(nameof(Msg_crossDrilled2));
        public static string Label_listDrillthroughs => Read(nameof(Label_listDrillthroughs));
        public static string Label_openDrillthrough => Read(nameof(Label_openDrillthrough));
        public static string Msg_needCubeCell => Read(nameof(Msg_needCubeCell));
        public static string Msg_noDrillthrough => Read(nameof(Msg_noDrillthrough));
        public static string Msg_specifyDrill => Read(nameof(Msg_specifyDrill));
        public static string Msg_cannotOpenFromHere => Read(nameof(Msg_cannotOpenFromHere));
        public static string Format_urlDrillthroughPut => Read(nameof(Format_urlDrillthroughPut));
        public static string Text_empty => Read(nameof(Text_empty));
        public static string Prefix_drillThroughWindow => Read(nameof(Prefix_drillThroughWindow));
        public static string Msg_openingDrill => Read(nameof(Msg_openingDrill));
        public static string Label_refreshActiveSheet => Read(nameof(Label_refreshActiveSheet));
        public static string Label_CommandCalculated => Read(nameof(Label_CommandCalculated));
        public static string Label_rebuildActiveSheet => Read(nameof(Label_rebuildActiveSheet));
        public static string Label_CommandRebuild => Read(nameof(Label_CommandRebuild));
        public static string Label_refreshWorkbook => Read(nameof(Label_refreshWorkbook));
        public static string Label_CommandRefreshed => Read(nameof(Label_CommandRefreshed));
        public static string Label_rebuildWorkbook => Read(nameof(Label_rebuildWorkbook));
        public static string Label_CommandRebuildAll => Read(nameof(Label_CommandRebuildAll));
    }
}
