// Accessor for the string resource Pelbedex.TM1.AI.Tools.SliceToolSchemas; the resource is not in this repository, so each member returns null.

namespace Pelbedex.TM1.AI.Tools
{
    internal static class SliceToolSchemas
    {
        static readonly Localization.ResourceText resources = new Localization.ResourceText("Pelbedex.TM1.AI.Tools.SliceToolSchemas");

        static string Read(string name) => resources.Read(name);

        public static string FormStructureGet => Read(nameof(FormStructureGet));
    }
}
