// Accessor for the string resource Pelbedex.TM1.AI.Chat.TM1ScriptTools; the resource is not in this repository, so each member returns null.
using System.Resources;

namespace Pelbedex.TM1.AI.Chat
{
    internal static class TM1ScriptTools
    {
        static readonly ResourceManager resources = new ResourceManager("Pelbedex.TM1.AI.Chat.TM1ScriptTools", typeof(TM1ScriptTools).Assembly);

        static string Read(string name)
        {
            try { return resources.GetString(name); }
            catch (MissingManifestResourceException) { return null; }
        }

        public static string Name => Read(nameof(Name));
        public static string ModeExport => Read(nameof(ModeExport));
        public static string ModeParam => Read(nameof(ModeParam));
        public static string DefaultMode => Read(nameof(DefaultMode));
        public static string KeyPrefix => Read(nameof(KeyPrefix));
    }
}
