// Accessor for the string resource Addin.SliceLogging; the resource is not in this repository, so each member returns null.

namespace Addin
{
    internal static class SliceLogging
    {
        static readonly Localization.ResourceText resources = new Localization.ResourceText("Addin.SliceLogging");

        static string Read(string name) => resources.Read(name);

        public static string PushedContextSource => Read(nameof(PushedContextSource));
        public static string FallbackContextSource => Read(nameof(FallbackContextSource));
        public static string PulseTargetName => Read(nameof(PulseTargetName));
        public static string PulseRuleGroup => Read(nameof(PulseRuleGroup));
        public static string TrimmedBodyField => Read(nameof(TrimmedBodyField));
        public static string AcceptedBodyField => Read(nameof(AcceptedBodyField));
    }
}
