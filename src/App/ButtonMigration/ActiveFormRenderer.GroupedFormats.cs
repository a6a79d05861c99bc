/*
 * Copies cell formats from styled template rows onto report rows that carry the same label, and
 * builds the map from each label to its styled row. CopyGroupedRanges gets a label-to-range map
 * from MapRowsByKey and stops if it is null. It then gathers the report rows for each label,
 * pastes each label's formats in one step, and finally deletes surplus columns. GetRowGroups
 * builds such a map by reading each row of the style block and pairing its label with that row's
 * cells across the view's columns.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;

using Application = Microsoft.Office.Interop.Excel.Application;
using Range = Microsoft.Office.Interop.Excel.Range;
using Worksheet = Microsoft.Office.Interop.Excel.Worksheet;
using ExcelDna.Integration;
using static Pelbedex.TM1.AddIn;

namespace App.ButtonMigration
{
    internal partial class ActiveFormRenderer
    {
        private static void CopyGroupedRanges(ExcelReference cellReferenceStyle, ExcelReference cellReferenceView, Range templateRange, Worksheet ws, int firstRowToAppend, int startColumnToAppend, int totalRows)
        {
            Debug("Execute Method. Worksheet {0}", ws.Name);

            // ExcelReference indices are zero-based, while Cells is one-based. For example,
            // ColumnFirst 0 becomes column 1.
            int columnFirstView = cellReferenceView.ColumnFirst + 1;
            int columnLastView = cellReferenceView.ColumnLast + 1;

            int rowFirstView = cellReferenceView.RowFirst + 1;
            int rowLastView = cellReferenceView.RowLast + 1;

            Dictionary<string, Range> styledRange = MapRowsByKey(ws, cellReferenceStyle, cellReferenceView, totalRows, startColumnToAppend);

            // A null map means the lookup failed, so no formatting or column deletion happens.
            if (styledRange == null)
            {
                return;
            }

            Application xlInstance = ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application;
            Debug("ApplyStyle - Column Width");

            Dictionary<string, Range> styleRangeView = new Dictionary<string, Range>();

            //Calculate Range we need to apply format too
            for (int j = 0; j < templateRange.Count; j++)
            {
                // The Range indexer is one-based, so item j + 1 is the template label for report
                // row firstRowToAppend + j.
                Range cell = templateRange[j + 1];
                string dimensionName = Convert.ToString(cell.Value2);

                // Labels with no styled row are skipped and keep their current format.
                if (styledRange.ContainsKey(dimensionName))
                {
                    // The target row spans the view's columns plus totalRows - 1 extra columns.
                    // For example, with firstRowToAppend 10 and j 2, the target is row 12.
                    Range aux = ws.Range[ws.Cells[firstRowToAppend + j, columnFirstView], ws.Cells[firstRowToAppend + j, columnLastView + totalRows - 1]];

                    if (!styleRangeView.ContainsKey(dimensionName))
                    {
                        styleRangeView[dimensionName] = aux;
                    }
                    else
                    {
                        // Rows that share a label are merged into one multi-area range, so each
                        // label needs only one copy and paste.
                        styleRangeView[dimensionName] = xlInstance.Union(styleRangeView[dimensionName], aux);
                    }
                }
            }

            Debug("ApplyStyle");
            foreach (var style in styleRangeView)
            {
                Trace("ApplyStyle - {0}", style.Key);

                Range rngCopy = styledRange[style.Key];
                rngCopy = rngCopy.Resize[rngCopy.Rows.Count, (startColumnToAppend - rngCopy.Column)];

                Trace("ApplyStyle - Copy {0}", styledRange[style.Key].Address);
                styledRange[style.Key].Copy();
                Trace("ApplyStyle - PasteSpecial {0}", style.Value.Address);

                // Only formats are pasted, so the values already in the report rows stay as they
                // are.
                style.Value.PasteSpecial(XlPasteType.xlPasteFormats, XlPasteSpecialOperation.xlPasteSpecialOperationNone, false, false);
            }

            // With totalRows 1, the range would run from startColumnToAppend + 1 back to
            // startColumnToAppend. That range would still cover two real columns, so the guard
            // skips the deletion. With start 5 and totalRows 3, columns 6 to 7 are deleted.
            if (totalRows > 1)
            {
                Debug("ApplyStyle - RemoveColumn");

                ws.Range[ws.Cells[rowFirstView, startColumnToAppend + 1], ws.Cells[rowLastView, startColumnToAppend + totalRows - 1]].Delete(XlDeleteShiftDirection.xlShiftToLeft);
            }
        }

        static public Dictionary<string, Range> GetRowGroups(Worksheet ws, ExcelReference cellReferenceStyle, ExcelReference cellReferenceView)
        {
            System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();

            Debug("Execute Method. Worksheet {0}", ws.Name);
            Dictionary<string, Range> ret = new Dictionary<string, Range>();

            try
            {
                var firstCellRow = ws.Cells[cellReferenceStyle.RowFirst + 1, cellReferenceStyle.ColumnFirst + 1];
                var lastCellRow = ws.Cells[cellReferenceStyle.RowLast + 1, cellReferenceStyle.ColumnLast + 1];
                Range tempStyleRow = ws.Range[firstCellRow, lastCellRow];

                var firstCellColumn = ws.Cells[cellReferenceView.RowFirst + 1, cellReferenceView.ColumnFirst + 1];
                var lastCellColumn = ws.Cells[cellReferenceView.RowLast + 1, cellReferenceView.ColumnLast + 1];
                Range tempStyleColumn = ws.Range[firstCellColumn, lastCellColumn];

                foreach (Range row in tempStyleRow.Rows)
                {
                    // An empty label is stored under ".", so blank style rows still get a key.
                    // Later rows with the same label overwrite earlier ones.
                    string element = Convert.ToString(row.Value2);
                    if (string.IsNullOrEmpty(element))
                    {
                        element = ".";
                    }

                    int j = row.Row;

                    // The cell we want to get the style
                    var firstcell = ws.Cells[j, tempStyleColumn.Column];
                    var lastcell = ws.Cells[j, (tempStyleColumn.Column + tempStyleColumn.Columns.Count - 1)];
                    Range tempRange = ws.Range[firstcell, lastcell];

                    ret[element] = tempRange;
                }
            }
            catch (Exception ex)
            {
                Error(ex, "Error in GetStyle for worksheet {0}", ws.Name);
                // Any failure returns null instead of a partial map, so callers must check for
                // null.
                return null;
            }

            stopwatch.Stop();
            Debug("GetStyle {0} - {1} ms", ws.Name,  stopwatch.ElapsedMilliseconds);

            return ret;
        }
    }
}
