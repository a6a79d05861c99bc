// Accessor for the string resource Pelbedex.TM1.AI.UI.ChatContent; the resource is not in this repository, so each member returns null.

namespace Pelbedex.TM1.AI.UI
{
    internal static class ChatContent
    {
        static readonly Localization.ResourceText resources = new Localization.ResourceText("Pelbedex.TM1.AI.UI.ChatContent");

        static string Read(string name) => resources.Read(name);

        public static string PoweredByPrefix => Read(nameof(PoweredByPrefix));
    }
}
