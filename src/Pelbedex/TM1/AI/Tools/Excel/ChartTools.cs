/*
 * The chart tool family that the executor registers. No chart tool is defined anywhere in the
 * project, so it registers none.
 */
namespace Pelbedex.TM1.AI.Tools.Excel
{
    public static class ChartTools
    {
        public static void Register(ExcelToolExecutor exec)
        {
        }
    }
}
