// Accessor for the string resource Pelbedex.TM1.AI.Tools.Slice.AiToolCatalog; the resource is not in this repository, so each member returns null.

namespace Pelbedex.TM1.AI.Tools.Slice
{
    internal static class AiToolCatalog
    {
        static readonly Localization.ResourceText resources = new Localization.ResourceText("Pelbedex.TM1.AI.Tools.Slice.AiToolCatalog");

        static string Read(string name) => resources.Read(name);

        public static string ResolveElement => Read(nameof(ResolveElement));
        public static string ResolveElementDescription => Read(nameof(ResolveElementDescription));
        public static string ResolveElementSchemaJson => Read(nameof(ResolveElementSchemaJson));
        public static string ReadCategory => Read(nameof(ReadCategory));
        public static string ResolveElementHumanLabel => Read(nameof(ResolveElementHumanLabel));
        public static string ResolveElementValidationError => Read(nameof(ResolveElementValidationError));
        public static string ResolveElementNoInstanceError => Read(nameof(ResolveElementNoInstanceError));
        public static string ResolveElementNoColumnContactError => Read(nameof(ResolveElementNoColumnContactError));

        internal static class Field
        {
            static readonly Localization.ResourceText resources = new Localization.ResourceText("Pelbedex.TM1.AI.Tools.Slice.AiToolCatalog.Field");

            static string Read(string name) => resources.Read(name);

            public static string Phrase => Read(nameof(Phrase));
            public static string Instance => Read(nameof(Instance));
            public static string Dim => Read(nameof(Dim));
            public static string Hier => Read(nameof(Hier));
            public static string TargetedDimensions => Read(nameof(TargetedDimensions));
            public static string TargetedVia => Read(nameof(TargetedVia));
            public static string Siblings => Read(nameof(Siblings));
            public static string Candidates => Read(nameof(Candidates));
            public static string Element => Read(nameof(Element));
            public static string Caption => Read(nameof(Caption));
            public static string Score => Read(nameof(Score));
            public static string Reason => Read(nameof(Reason));
            public static string AutoPicked => Read(nameof(AutoPicked));
        }
    }
}
