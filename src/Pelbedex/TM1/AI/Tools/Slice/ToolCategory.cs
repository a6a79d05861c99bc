// Accessor for the string resource Pelbedex.TM1.AI.Tools.Slice.ToolCategory; the resource is not in this repository, so each member returns null.

namespace Pelbedex.TM1.AI.Tools.Slice
{
    internal static class ToolCategory
    {
        internal static class ToolCategoryConstants
        {
            static readonly Localization.ResourceText resources = new Localization.ResourceText("Pelbedex.TM1.AI.Tools.Slice.ToolCategory.ToolCategoryConstants");

            static string Read(string name) => resources.Read(name);

            public static string SliceToolCategoryName => Read(nameof(SliceToolCategoryName));
        }
    }
}
