// Accessor for the string resource Pelbedex.TM1.AI.Tools.Slice.ToolCategory; the resource is not in this repository, so each member returns null.
using System.Resources;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    internal static class ToolCategory
    {
        internal static class ToolCategoryConstants
        {
            static readonly ResourceManager resources = new ResourceManager("Pelbedex.TM1.AI.Tools.Slice.ToolCategory.ToolCategoryConstants", typeof(ToolCategoryConstants).Assembly);

            static string Read(string name)
            {
                try { return resources.GetString(name); }
                catch (MissingManifestResourceException) { return null; }
            }

            public static string SliceToolCategoryName => Read(nameof(SliceToolCategoryName));
        }
    }
}
