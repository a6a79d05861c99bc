// Accessor for the string resource Pelbedex.TM1.AI.Tools.Slice.Str; the resource is not in this repository, so each member returns null.
using System.Resources;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    internal static class Str
    {
        static readonly ResourceManager resources = new ResourceManager("Pelbedex.TM1.AI.Tools.Slice.Str", typeof(Str).Assembly);

        static string Read(string name)
        {
            try { return resources.GetString(name); }
            catch (MissingManifestResourceException) { return null; }
        }

        public static string AFRangeNameIndicator => Read(nameof(AFRangeNameIndicator));
        public static string RowTitles => Read(nameof(RowTitles));
        public static string DEFAULT_CHART_LOCATION => Read(nameof(DEFAULT_CHART_LOCATION));
        public static string RIGHT_CHART => Read(nameof(RIGHT_CHART));
    }
}
