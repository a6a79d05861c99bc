// Accessor for the string resource Pelbedex.TM1.AI.Tools.SliceToolDescriptors; the resource is not in this repository, so each member returns null.
using System.Resources;

namespace Pelbedex.TM1.AI.Tools
{
    internal static class SliceToolDescriptors
    {
        static readonly ResourceManager resources = new ResourceManager("Pelbedex.TM1.AI.Tools.SliceToolDescriptors", typeof(SliceToolDescriptors).Assembly);

        static string Read(string name)
        {
            try { return resources.GetString(name); }
            catch (MissingManifestResourceException) { return null; }
        }

        public static string FormStructureGet => Read(nameof(FormStructureGet));
        public static string FormsCategory => Read(nameof(FormsCategory));
        public static string FormStructureGetLabel => Read(nameof(FormStructureGetLabel));
    }
}
