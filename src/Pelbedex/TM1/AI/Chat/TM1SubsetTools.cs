// Accessor for the string resource Pelbedex.TM1.AI.Chat.TM1SubsetTools; the resource is not in this repository, so each member returns null.
using System.Resources;

namespace Pelbedex.TM1.AI.Chat
{
    internal static class TM1SubsetTools
    {
        static readonly ResourceManager resources = new ResourceManager("Pelbedex.TM1.AI.Chat.TM1SubsetTools", typeof(TM1SubsetTools).Assembly);

        static string Read(string name)
        {
            try { return resources.GetString(name); }
            catch (MissingManifestResourceException) { return null; }
        }

        public static string DeletePublicParam => Read(nameof(DeletePublicParam));
        public static string Name => Read(nameof(Name));
        public static string KeyPrefix => Read(nameof(KeyPrefix));
        public static string DeleteHiddenParam => Read(nameof(DeleteHiddenParam));
    }
}
