// Accessor for the string resource Pelbedex.TM1.AI.Tools.SliceToolDescriptors; the resource is not in this repository, so each member returns null.

namespace Pelbedex.TM1.AI.Tools
{
    internal static class SliceToolDescriptors
    {
        static readonly Localization.ResourceText resources = new Localization.ResourceText("Pelbedex.TM1.AI.Tools.SliceToolDescriptors");

        static string Read(string name) => resources.Read(name);

        public static string FormStructureGet => Read(nameof(FormStructureGet));
        public static string FormsCategory => Read(nameof(FormsCategory));
        public static string FormStructureGetLabel => Read(nameof(FormStructureGetLabel));
    }
}
