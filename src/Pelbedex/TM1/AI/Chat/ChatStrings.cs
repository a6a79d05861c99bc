// Accessor for the string resource Pelbedex.TM1.AI.Chat.ChatStrings; the resource is not in this repository, so each member returns null.

namespace Pelbedex.TM1.AI.Chat
{
    internal static class ChatStrings
    {
        static readonly Localization.ResourceText resources = new Localization.ResourceText("Pelbedex.TM1.AI.Chat.ChatStrings");

        static string Read(string name) => resources.Read(name);

        public static string ValueEmpty => Read(nameof(ValueEmpty));
        public static string ValueBlank => Read(nameof(ValueBlank));
        public static string EllipsisMarker => Read(nameof(EllipsisMarker));
    }
}
