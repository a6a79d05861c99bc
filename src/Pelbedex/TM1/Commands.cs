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

        // A rebuild redraws the active forms of the sheet from the server, then recalculates it.
        public static void RebuildSheet()
        {
            Worksheet sheet = (Worksheet)((Application)ExcelDnaUtil.Application).ActiveSheet;
            App.ButtonMigration.ActiveFormRenderer.RefreshSheet(sheet);
            sheet.Calculate();
        }

        public static void RebuildAllSheets()
        {
            foreach (Workbook book in ((Application)ExcelDnaUtil.Application).Workbooks)
            {
                foreach (Worksheet sheet in book.Worksheets)
                {
                    App.ButtonMigration.ActiveFormRenderer.RefreshSheet(sheet);
                    sheet.Calculate();
                }
            }
        }
    }
}
