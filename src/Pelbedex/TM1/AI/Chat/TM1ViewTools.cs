// Accessor for the string resource Pelbedex.TM1.AI.Chat.TM1ViewTools; the resource is not in this repository, so each member returns null.
using System.Resources;

namespace Pelbedex.TM1.AI.Chat
{
    internal static class TM1ViewTools
    {
        static readonly ResourceManager resources = new ResourceManager("Pelbedex.TM1.AI.Chat.TM1ViewTools", typeof(TM1ViewTools).Assembly);

        static string Read(string name)
        {
            try { return resources.GetString(name); }
            catch (MissingManifestResourceException) { return null; }
        }

        public static string Name => Read(nameof(Name));
        public static string KeyPrefix => Read(nameof(KeyPrefix));
        public static string ResetDefaultsParam => Read(nameof(ResetDefaultsParam));
    }
}
