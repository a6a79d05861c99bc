// Accessor for the string resource Pelbedex.TM1.AI.Tools.Slice.ToolArgNames; the resource is not in this repository, so each member returns null.

namespace Pelbedex.TM1.AI.Tools.Slice
{
    internal static class ToolArgNames
    {
        static readonly Localization.ResourceText resources = new Localization.ResourceText("Pelbedex.TM1.AI.Tools.Slice.ToolArgNames");

        static string Read(string name) => resources.Read(name);

        public static string Name => Read(nameof(Name));
        public static string RangeArg => Read(nameof(RangeArg));
    }
}
