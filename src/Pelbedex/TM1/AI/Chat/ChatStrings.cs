// Accessor for the string resource Pelbedex.TM1.AI.Chat.ChatStrings; the resource is not in this repository, so each member returns null.
using System.Resources;

namespace Pelbedex.TM1.AI.Chat
{
    internal static class ChatStrings
    {
        static readonly ResourceManager resources = new ResourceManager("Pelbedex.TM1.AI.Chat.ChatStrings", typeof(ChatStrings).Assembly);

        static string Read(string name)
        {
            try { return resources.GetString(name); }
            catch (MissingManifestResourceException) { return null; }
        }

        public static string ValueEmpty => Read(nameof(ValueEmpty));
        public static string ValueBlank => Read(nameof(ValueBlank));
        public static string EllipsisMarker => Read(nameof(EllipsisMarker));
    }
}
