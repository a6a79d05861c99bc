/*
 * Maps each key cell's text to the matching row of data cells, first shifting cells right to add
 * columns when columnCount is above one. Empty keys use a default text, and any failure is
 * reported and returns null.
 */
using ExcelDna.Integration;
using Localization;
using Microsoft.Office.Interop.Excel;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using Worksheet = Microsoft.Office.Interop.Excel.Worksheet;

namespace App.ButtonMigration
{
    internal partial class ActiveFormRenderer
    {
        public static Dictionary<string, Microsoft.Office.Interop.Excel.Range> MapRowsByKey(Worksheet sheet, ExcelReference keyRef, ExcelReference dataRef, int columnCount, int insertColumn)
        {
            Dictionary<string, Microsoft.Office.Interop.Excel.Range> result = new Dictionary<string, Microsoft.Office.Interop.Excel.Range>();
            try
            {
                // ExcelReference rows and columns are zero-based while Cells is one-based, hence
                // each +1.
                Microsoft.Office.Interop.Excel.Range range1 = sheet.Range[sheet.Cells[keyRef.RowFirst + 1, keyRef.ColumnFirst + 1], sheet.Cells[keyRef.RowLast + 1, keyRef.ColumnLast + 1]];
                Microsoft.Office.Interop.Excel.Range Range2 = sheet.Range[sheet.Cells[dataRef.RowFirst + 1, dataRef.ColumnFirst + 1], sheet.Cells[dataRef.RowLast + 1, dataRef.ColumnLast + 1]];
                // Inserts columnCount - 1 columns, e.g. columnCount 3 and insertColumn 4 shift
                // one-based columns 5 to 6 right.
                if (columnCount > 1)
                {
                    ((Microsoft.Office.Interop.Excel.Range)sheet.Range[sheet.Cells[dataRef.RowFirst + 1, insertColumn + 1], sheet.Cells[dataRef.RowLast + 1, insertColumn + columnCount - 1]]).Insert(XlInsertShiftDirection.xlShiftToRight, Type.Missing);
                }

                foreach (Microsoft.Office.Interop.Excel.Range row in range1.Rows)
                {
                    string value = Convert.ToString(row.Value2);
                    if (string.IsNullOrEmpty(value) == true) value = Messages.KD();
                    int rowNumber = row.Row;
                    // The slice ends at ColumnLast + columnCount, e.g. ColumnLast 4 and
                    // columnCount 3 give column 7, covering the inserted columns.
                    Microsoft.Office.Interop.Excel.Range Range3 = sheet.Range[sheet.Cells[rowNumber, Range2.Column], sheet.Cells[rowNumber, dataRef.ColumnLast + columnCount]];
                    // A repeated key, including several empty ones, overwrites the earlier row, so
                    // the last one wins.
                    result[value] = Range3;
                }
            }
            catch (Exception ex)
            {
                Pelbedex.TM1.AddIn.Error(ex, Messages.adz(), sheet.Name);
                // The caller gets null rather than a partial map.
                return null;
            }
            return result;
        }

    }
}
