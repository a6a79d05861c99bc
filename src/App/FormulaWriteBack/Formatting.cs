/*
 * Whether the report renderer's refresh (ActiveFormRenderer.IsRefreshing) is clearing and
 * formatting a sheet: a worksheet function that would add names waits until it is over.
 */
namespace App.FormulaWriteBack
{
    internal static class Formatting
    {
        public static bool IsRunning()
        {
            return App.ButtonMigration.ActiveFormRenderer.IsRefreshing;
        }
    }
}
