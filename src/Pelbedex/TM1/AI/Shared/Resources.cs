// Accessor for the string resource Pelbedex.TM1.AI.Shared.Resources; the resource is not in this repository, so each member returns null.

namespace Pelbedex.TM1.AI.Shared
{
    internal static class Resources
    {
        static readonly Localization.ResourceText resources = new Localization.ResourceText("Pelbedex.TM1.AI.Shared.Resources");

        static string Read(string name) => resources.Read(name);

        public static string AI_NO_ANSWER => Read(nameof(AI_NO_ANSWER));
        public static string AI_CANCELLED => Read(nameof(AI_CANCELLED));
        public static string AI_ERROR_PREFIX => Read(nameof(AI_ERROR_PREFIX));
    }
}
