// Accessor for the string resource Pelbedex.TM1.AI.Tools.SliceToolSchemas; the resource is not in this repository, so each member returns null.
using System.Resources;

namespace Pelbedex.TM1.AI.Tools
{
    internal static class SliceToolSchemas
    {
        static readonly ResourceManager resources = new ResourceManager("Pelbedex.TM1.AI.Tools.SliceToolSchemas", typeof(SliceToolSchemas).Assembly);

        static string Read(string name)
        {
            try { return resources.GetString(name); }
            catch (MissingManifestResourceException) { return null; }
        }

        public static string FormStructureGet => Read(nameof(FormStructureGet));
    }
}
