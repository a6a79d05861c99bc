/*
 * The recalculation commands that follow a write-back: the active sheet, or every sheet of the
 * open workbooks.
 */
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;

namespace Pelbedex.TM1
{
    public static class Commands
    {
        public static void CalculateSheet()
        {
            ((Worksheet)((Application)ExcelDnaUtil.Application).ActiveSheet).Calculate();
        }

        public static void Calculate()
        {
            foreach (Workbook book in ((Application)ExcelDnaUtil.Application).Workbooks)
            {
                foreach (Worksheet sheet in book.Worksheets)
                {
                    sheet.Calculate();
                }
            }
        }
    }
}
