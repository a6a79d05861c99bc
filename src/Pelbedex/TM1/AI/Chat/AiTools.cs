// Accessor for the string resource Pelbedex.TM1.AI.Chat.AiTools; the resource is not in this repository, so each member returns null.

namespace Pelbedex.TM1.AI.Chat
{
    internal static class AiTools
    {
        static readonly Localization.ResourceText resources = new Localization.ResourceText("Pelbedex.TM1.AI.Chat.AiTools");

        static string Read(string name) => resources.Read(name);

        public static string OperationParam => Read(nameof(OperationParam));
        public static string TargetParam => Read(nameof(TargetParam));
    }
}
