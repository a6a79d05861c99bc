// Accessor for the string resource Pelbedex.TM1.AI.Tools.Slice.ToolArgNames; the resource is not in this repository, so each member returns null.
using System.Resources;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    internal static class ToolArgNames
    {
        static readonly ResourceManager resources = new ResourceManager("Pelbedex.TM1.AI.Tools.Slice.ToolArgNames", typeof(ToolArgNames).Assembly);

        static string Read(string name)
        {
            try { return resources.GetString(name); }
            catch (MissingManifestResourceException) { return null; }
        }

        public static string Name => Read(nameof(Name));
        public static string RangeArg => Read(nameof(RangeArg));
    }
}
