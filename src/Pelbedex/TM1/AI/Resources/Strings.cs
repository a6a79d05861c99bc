// Accessor for the string resource Pelbedex.TM1.AI.Resources.Strings; the resource is not in this repository, so each member returns null.
using System.Resources;

namespace Pelbedex.TM1.AI.Resources
{
    internal static class Strings
    {
        static readonly ResourceManager resources = new ResourceManager("Pelbedex.TM1.AI.Resources.Strings", typeof(Strings).Assembly);

        static string Read(string name)
        {
            try { return resources.GetString(name); }
            catch (MissingManifestResourceException) { return null; }
        }

        public static string Chat_NoReply => Read(nameof(Chat_NoReply));
        public static string Chat_ErrorBannerPrefix => Read(nameof(Chat_ErrorBannerPrefix));
    }
}
