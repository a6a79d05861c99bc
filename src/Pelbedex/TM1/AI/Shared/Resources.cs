// Accessor for the string resource Pelbedex.TM1.AI.Shared.Resources; the resource is not in this repository, so each member returns null.
using System.Resources;

namespace Pelbedex.TM1.AI.Shared
{
    internal static class Resources
    {
        static readonly ResourceManager resources = new ResourceManager("Pelbedex.TM1.AI.Shared.Resources", typeof(Resources).Assembly);

        static string Read(string name)
        {
            try { return resources.GetString(name); }
            catch (MissingManifestResourceException) { return null; }
        }

        public static string AI_NO_ANSWER => Read(nameof(AI_NO_ANSWER));
        public static string AI_CANCELLED => Read(nameof(AI_CANCELLED));
        public static string AI_ERROR_PREFIX => Read(nameof(AI_ERROR_PREFIX));
    }
}
