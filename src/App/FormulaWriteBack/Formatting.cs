/*
 * Whether a report refresh is formatting a sheet: a worksheet function that would add names waits
 * until it is over. The report renderer's refresh (ActiveFormRenderer.IsRefreshing) is the one
 * meant; it reads that flag once the renderer is in the build.
 */
namespace App.FormulaWriteBack
{
    internal static class Formatting
    {
        public static bool Running { get; set; }

        public static bool IsRunning()
        {
            return Running;
        }
    }
}
