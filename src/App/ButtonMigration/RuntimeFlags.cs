/*
 * Process-wide switches: debug logging starts off, strict mode on.
 */
namespace App.ButtonMigration
{
    internal class RuntimeFlags
    {
        public static bool DebugLogging = false;
        public static bool StrictMode = true;
    }
}
