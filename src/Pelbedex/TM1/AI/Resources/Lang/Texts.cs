// Accessor for the string resource Pelbedex.TM1.AI.Resources.Lang.Texts; the resource is not in this repository, so each member returns null.
using System.Resources;

namespace Pelbedex.TM1.AI.Resources.Lang
{
    internal static class Texts
    {
        static readonly ResourceManager resources = new ResourceManager("Pelbedex.TM1.AI.Resources.Lang.Texts", typeof(Texts).Assembly);

        static string Read(string name)
        {
            try { return resources.GetString(name); }
            catch (MissingManifestResourceException) { return null; }
        }

        public static string TOOL_RESOLVE_FAIL_TEXT_REQUIRED => Read(nameof(TOOL_RESOLVE_FAIL_TEXT_REQUIRED));
        public static string EXEC_UNKNOWN_INSTANCE => Read(nameof(EXEC_UNKNOWN_INSTANCE));
        public static string TOOL_RESOLVE_FAIL_NO_TARGETS => Read(nameof(TOOL_RESOLVE_FAIL_NO_TARGETS));
    }
}
