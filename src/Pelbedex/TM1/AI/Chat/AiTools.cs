// Accessor for the string resource Pelbedex.TM1.AI.Chat.AiTools; the resource is not in this repository, so each member returns null.
using System.Resources;

namespace Pelbedex.TM1.AI.Chat
{
    internal static class AiTools
    {
        static readonly ResourceManager resources = new ResourceManager("Pelbedex.TM1.AI.Chat.AiTools", typeof(AiTools).Assembly);

        static string Read(string name)
        {
            try { return resources.GetString(name); }
            catch (MissingManifestResourceException) { return null; }
        }

        public static string OperationParam => Read(nameof(OperationParam));
        public static string TargetParam => Read(nameof(TargetParam));
    }
}
