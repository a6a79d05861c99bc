/*
 * The chat's preferences: the model asked for (the Arc server picks it when none is named) and
 * the permission mode for changing tool calls, "ask" | "acceptEdits" | "bypassPermissions", kept
 * in the settings as Chat_PermissionMode.
 */
namespace Pelbedex.TM1.AI.Chat
{
    public static class Prefs
    {
        public const string DefaultModel = null;

        public const string ModeAsk = "ask";

        public const string ModeAcceptEdits = "acceptEdits";

        public static string GetPermissionMode()
        {
            return AddIn.Settings?.Chat_PermissionMode ?? ModeAsk;
        }
    }
}
