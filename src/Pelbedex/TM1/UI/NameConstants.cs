// Accessor for the string resource Pelbedex.TM1.UI.NameConstants; the resource is not in this repository, so each member returns null.

namespace Pelbedex.TM1.UI
{
    internal static class NameConstants
    {
        static readonly Localization.ResourceText resources = new Localization.ResourceText("Pelbedex.TM1.UI.NameConstants");

        static string Read(string name) => resources.Read(name);

        public static string Z => Read(nameof(Z));
    }
}
