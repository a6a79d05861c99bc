// Accessor for the string resource Pelbedex.TM1.AI.Tools.Slice.AfSetTitleToolStrings; the resource is not in this repository, so each member returns null.

namespace Pelbedex.TM1.AI.Tools.Slice
{
    internal static class AfSetTitleToolStrings
    {
        static readonly Localization.ResourceText resources = new Localization.ResourceText("Pelbedex.TM1.AI.Tools.Slice.AfSetTitleToolStrings");

        static string Read(string name) => resources.Read(name);

        public static string SchemaJson() => Read(nameof(SchemaJson));
        public static string ToolName() => Read(nameof(ToolName));
        public static string Description() => Read(nameof(Description));
        public static string Category() => Read(nameof(Category));
        public static string HumanLabel() => Read(nameof(HumanLabel));
        public static string ParamDimension() => Read(nameof(ParamDimension));
        public static string ParamAxis() => Read(nameof(ParamAxis));
        public static string ErrMissingDimension() => Read(nameof(ErrMissingDimension));
        public static string ErrCaptureFailed() => Read(nameof(ErrCaptureFailed));
        public static string ErrNoActiveSlice() => Read(nameof(ErrNoActiveSlice));
        public static string ErrSliceNotFound() => Read(nameof(ErrSliceNotFound));
        public static string ErrUnknownInstance() => Read(nameof(ErrUnknownInstance));
        public static string ErrNotConnected() => Read(nameof(ErrNotConnected));
        public static string ErrNotSlicingForm() => Read(nameof(ErrNotSlicingForm));
        public static string ErrOnSlicingAxes() => Read(nameof(ErrOnSlicingAxes));
        public static string ListSeparator() => Read(nameof(ListSeparator));
        public static string ErrSetTheseFirst() => Read(nameof(ErrSetTheseFirst));
        public static string UndoLabelSetPrefix() => Read(nameof(UndoLabelSetPrefix));
        public static string UndoLabelOnSuffix() => Read(nameof(UndoLabelOnSuffix));
        public static string UndoLabelClose() => Read(nameof(UndoLabelClose));
    }
}
