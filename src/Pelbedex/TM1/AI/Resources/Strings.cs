// Accessor for the string resource Pelbedex.TM1.AI.Resources.Strings; the resource is not in this repository, so each member returns null.

namespace Pelbedex.TM1.AI.Resources
{
    internal static class Strings
    {
        static readonly Localization.ResourceText resources = new Localization.ResourceText("Pelbedex.TM1.AI.Resources.Strings");

        static string Read(string name) => resources.Read(name);

        public static string Chat_NoReply => Read(nameof(Chat_NoReply));
        public static string Chat_ErrorBannerPrefix => Read(nameof(Chat_ErrorBannerPrefix));
    }
}
