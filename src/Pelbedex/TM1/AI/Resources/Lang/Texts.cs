// Accessor for the string resource Pelbedex.TM1.AI.Resources.Lang.Texts; the resource is not in this repository, so each member returns null.

namespace Pelbedex.TM1.AI.Resources.Lang
{
    internal static class Texts
    {
        static readonly Localization.ResourceText resources = new Localization.ResourceText("Pelbedex.TM1.AI.Resources.Lang.Texts");

        static string Read(string name) => resources.Read(name);

        public static string TOOL_RESOLVE_FAIL_TEXT_REQUIRED => Read(nameof(TOOL_RESOLVE_FAIL_TEXT_REQUIRED));
        public static string EXEC_UNKNOWN_INSTANCE => Read(nameof(EXEC_UNKNOWN_INSTANCE));
        public static string TOOL_RESOLVE_FAIL_NO_TARGETS => Read(nameof(TOOL_RESOLVE_FAIL_NO_TARGETS));
    }
}
