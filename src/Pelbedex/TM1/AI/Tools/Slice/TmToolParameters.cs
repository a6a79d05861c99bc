// Accessor for the string resource Pelbedex.TM1.AI.Tools.Slice.TmToolParameters; the resource is not in this repository, so each member returns null.

namespace Pelbedex.TM1.AI.Tools.Slice
{
    internal static class TmToolParameters
    {
        static readonly Localization.ResourceText resources = new Localization.ResourceText("Pelbedex.TM1.AI.Tools.Slice.TmToolParameters");

        static string Read(string name) => resources.Read(name);

        public static string Instance => Read(nameof(Instance));
        public static string Cube => Read(nameof(Cube));
        public static string Titles => Read(nameof(Titles));
        public static string Dimension => Read(nameof(Dimension));
        public static string Hierarchy => Read(nameof(Hierarchy));
        public static string Element => Read(nameof(Element));
        public static string RowAxis => Read(nameof(RowAxis));
        public static string ColumnAxis => Read(nameof(ColumnAxis));
        public static string Range => Read(nameof(Range));
        public static string Hierarchies => Read(nameof(Hierarchies));
        public static string Tuples => Read(nameof(Tuples));
        public static string Truncated => Read(nameof(Truncated));
    }
}
