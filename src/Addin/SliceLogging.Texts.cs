// Accessor for the string resource Addin.SliceLogging; the resource is not in this repository, so each member returns null.
using System.Resources;

namespace Addin
{
    internal static class SliceLogging
    {
        static readonly ResourceManager resources = new ResourceManager("Addin.SliceLogging", typeof(SliceLogging).Assembly);

        static string Read(string name)
        {
            try { return resources.GetString(name); }
            catch (MissingManifestResourceException) { return null; }
        }

        public static string PushedContextSource => Read(nameof(PushedContextSource));
        public static string FallbackContextSource => Read(nameof(FallbackContextSource));
        public static string PulseTargetName => Read(nameof(PulseTargetName));
        public static string PulseRuleGroup => Read(nameof(PulseRuleGroup));
        public static string TrimmedBodyField => Read(nameof(TrimmedBodyField));
        public static string AcceptedBodyField => Read(nameof(AcceptedBodyField));
    }
}
