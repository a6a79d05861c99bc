// Accessor for the string resource Pelbedex.TM1.Utils (the button editor's texts); the resource is not in this repository, so each member returns null.

namespace Pelbedex.TM1
{
    internal static class Utils
    {
        static readonly Localization.ResourceText resources = new Localization.ResourceText("Pelbedex.TM1.Utils");

        static string Read(string name) => resources.Read(name);

        public static string GetDefault() => Read(nameof(GetDefault));
        public static string GetNew() => Read(nameof(GetNew));
        public static string GetEmpty() => Read(nameof(GetEmpty));
        public static string GetError() => Read(nameof(GetError));
        public static string GetPathSeperator() => Read(nameof(GetPathSeperator));
        public static string GetWarningForSelectedServer() => Read(nameof(GetWarningForSelectedServer));
        public static string GetWarningCheckAddinLog() => Read(nameof(GetWarningCheckAddinLog));
    }
}
