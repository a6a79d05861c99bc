// Accessor for the string resource Pelbedex.TM1.AI.Chat.TM1WriteTools; the resource is not in this repository, so each member returns null.

namespace Pelbedex.TM1.AI.Chat
{
    internal static class TM1WriteTools
    {
        static readonly Localization.ResourceText resources = new Localization.ResourceText("Pelbedex.TM1.AI.Chat.TM1WriteTools");

        static string Read(string name) => resources.Read(name);

        public static string Name => Read(nameof(Name));
        public static string OperationCheck => Read(nameof(OperationCheck));
        public static string KeyPrefix => Read(nameof(KeyPrefix));
    }
}
