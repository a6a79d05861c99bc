// Accessor for the string resource Pelbedex.TM1.AI.Tools.Slice.SLICE_LOC; the resource is not in this repository, so each member returns null.

namespace Pelbedex.TM1.AI.Tools.Slice
{
    internal static class SLICE_LOC
    {
        static readonly Localization.ResourceText resources = new Localization.ResourceText("Pelbedex.TM1.AI.Tools.Slice.SLICE_LOC");

        static string Read(string name) => resources.Read(name);

        public static string AfPivotParamsJson => Read(nameof(AfPivotParamsJson));
        public static string AfPivotToolName => Read(nameof(AfPivotToolName));
        public static string AfPivotToolDescription => Read(nameof(AfPivotToolDescription));
        public static string CategoryFormulas => Read(nameof(CategoryFormulas));
        public static string AfPivotToolHumanLabel => Read(nameof(AfPivotToolHumanLabel));
        public static string Pivot_InvalidArguments => Read(nameof(Pivot_InvalidArguments));
        public static string Pivot_PlanningFailed => Read(nameof(Pivot_PlanningFailed));
        public static string Pivot_NoValidCell => Read(nameof(Pivot_NoValidCell));
        public static string Pivot_ErrorCell => Read(nameof(Pivot_ErrorCell));
        public static string Pivot_SingleCellOnly => Read(nameof(Pivot_SingleCellOnly));
        public static string Pivot_ColumnsN => Read(nameof(Pivot_ColumnsN));
        public static string Pivot_SelectSingleCell => Read(nameof(Pivot_SelectSingleCell));
        public static string Pivot_TargetsIncomplete => Read(nameof(Pivot_TargetsIncomplete));
        public static string Pivot_DimensionNotFound => Read(nameof(Pivot_DimensionNotFound));
        public static string Pivot_NoSelectedCells => Read(nameof(Pivot_NoSelectedCells));
        public static string Pivot_DimensionAlready => Read(nameof(Pivot_DimensionAlready));
        public static string Pivot_SideAlreadyHasTarget => Read(nameof(Pivot_SideAlreadyHasTarget));
        public static string Pivot_NoChangeNeeded => Read(nameof(Pivot_NoChangeNeeded));
        public static string Pivot_Swapped => Read(nameof(Pivot_Swapped));
        public static string Pivot_ToColumnsAnd => Read(nameof(Pivot_ToColumnsAnd));
        public static string Pivot_ToRows => Read(nameof(Pivot_ToRows));
    }
}
