// Accessor for the string resource Pelbedex.TM1.AI.Chat.TM1ScriptTools; the resource is not in this repository, so each member returns null.

namespace Pelbedex.TM1.AI.Chat
{
    internal static class TM1ScriptTools
    {
        static readonly Localization.ResourceText resources = new Localization.ResourceText("Pelbedex.TM1.AI.Chat.TM1ScriptTools");

        static string Read(string name) => resources.Read(name);

        public static string Name => Read(nameof(Name));
        public static string ModeExport => Read(nameof(ModeExport));
        public static string ModeParam => Read(nameof(ModeParam));
        public static string DefaultMode => Read(nameof(DefaultMode));
        public static string KeyPrefix => Read(nameof(KeyPrefix));
    }
}
