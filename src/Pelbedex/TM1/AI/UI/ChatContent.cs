// Accessor for the string resource Pelbedex.TM1.AI.UI.ChatContent; the resource is not in this repository, so each member returns null.
using System.Resources;

namespace Pelbedex.TM1.AI.UI
{
    internal static class ChatContent
    {
        static readonly ResourceManager resources = new ResourceManager("Pelbedex.TM1.AI.UI.ChatContent", typeof(ChatContent).Assembly);

        static string Read(string name)
        {
            try { return resources.GetString(name); }
            catch (MissingManifestResourceException) { return null; }
        }

        public static string PoweredByPrefix => Read(nameof(PoweredByPrefix));
    }
}
