using Microsoft.Office.Interop.Excel;

namespace Pelbedex.TM1
{
    public partial class AddIn
    {
        /// <summary>The licence, under the name the MDX-form style tool reads it by.</summary>
        public static License BridgeGuard => License;

        /// <summary>Frees rows 1 to 9 for the form markers: inserts rows at the top until the sheet's content starts at row 10, and returns how many rows it inserted.</summary>
        public static int FreeMarkerRows(Worksheet sheet)
        {
            int n = System.Math.Max(0, 10 - sheet.UsedRange.Row);
            if (n > 0) sheet.Range[sheet.Rows[1], sheet.Rows[n]].EntireRow.Insert(XlInsertShiftDirection.xlShiftDown);
            return n;
        }
    }
}
