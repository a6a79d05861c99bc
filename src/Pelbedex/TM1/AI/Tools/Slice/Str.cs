// Accessor for the string resource Pelbedex.TM1.AI.Tools.Slice.Str; the resource is not in this repository, so each member returns null.

namespace Pelbedex.TM1.AI.Tools.Slice
{
    internal static class Str
    {
        static readonly Localization.ResourceText resources = new Localization.ResourceText("Pelbedex.TM1.AI.Tools.Slice.Str");

        static string Read(string name) => resources.Read(name);

        public static string AFRangeNameIndicator => Read(nameof(AFRangeNameIndicator));
        public static string RowTitles => Read(nameof(RowTitles));
        public static string DEFAULT_CHART_LOCATION => Read(nameof(DEFAULT_CHART_LOCATION));
        public static string RIGHT_CHART => Read(nameof(RIGHT_CHART));
    }
}
