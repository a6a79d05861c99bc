/*
 * Captures the active form's layout into a FormSnapshot and writes string values onto a hidden
 * helper worksheet named from the instance, returning that range's external address. BuildSnapshot
 * reads the title cell, each row header and each column header from the active sheet at the
 * coordinates the form reports, keeping each cell's formula text. WriteColumn and WriteCell both
 * go through PrepareSheet, which finds or adds the helper sheet, clears it and hides it before
 * anything is written. RunOnMacroThread wraps a caller's sheet edit with Excel events and screen
 * updating switched off, restores both, then calls Commands.RebuildSheet and reports the outcome
 * as a ToolResult.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Pelbedex.TM1;
using Pelbedex.TM1.ActiveFormV2;
using Pelbedex.TM1.AI.Tools;
using Pelbedex.TM1.AI.Tools.Slice;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace App.FormulaWriteBack
{
    /// <summary>
    /// Reads the layout of the active form and writes values onto a hidden
    /// helper sheet. Sheet writes must run on the macro thread.
    /// </summary>
    internal static class FormSheetWriter
    {
        /// <summary>
        /// Dimension is set only for row and column entries; the title entry leaves it null.
        /// </summary>
        public class CellEntry
        {
            public string Dimension;
            public int Row;
            public int Column;
            public string Formula;
        }

        /// <summary>
        /// Completed stays false, with ErrorMessage set, only when no form is loaded; otherwise it
        /// becomes true once every cell has been read.
        /// </summary>
        public class FormSnapshot
        {
            public bool Completed;
            public string ErrorMessage;
            public string Instance;
            public string Cube;
            public CellEntry Title;
            public bool HasNoColumns;
            /// <summary>
            /// BuildSnapshot replaces this case-insensitive default with whatever
            /// ExtractTitleCellRefs returns, so the default only survives on the early-return path.
            /// </summary>
            public Dictionary<string, string> TitleCellRefs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public List<CellEntry> RowEntries = new List<CellEntry>();
            public List<CellEntry> ColumnEntries = new List<CellEntry>();
        }

        /// <summary>Read-only snapshot of the active form's title, row and column cells.</summary>
        public static FormSnapshot BuildSnapshot(ActiveForm af)
        {
            var snapshot = new FormSnapshot();
            // The early exit leaves Instance, Cube and Title unset and the lists empty, so callers
            // must check Completed first.
            if (af == null || af.TM1RptView == null)
            {
                snapshot.ErrorMessage = "No active form is currently loaded. Open a form and try again.";
                return snapshot;
            }

            var excelApp = (Excel.Application)ExcelDnaUtil.Application;
            Excel.Worksheet activeSheet = (Excel.Worksheet)excelApp.ActiveSheet;

            snapshot.Instance = af.TM1RptView.Instance;
            snapshot.Cube = af.TM1RptView.Cube;

            ExcelCell tv = af.TM1RptView.Cell;
            Excel.Range titleRange = (Excel.Range)activeSheet.Cells[tv.Row, tv.Column];
            // A non-string Formula falls back to empty text here, so ExtractTitleCellRefs never
            // receives null; row and column entries keep null instead.
            string formula = titleRange.Formula as string ?? "";
            snapshot.Title = new CellEntry { Row = tv.Row, Column = tv.Column, Formula = formula };
            snapshot.TitleCellRefs = AfFormula.ExtractTitleCellRefs(formula);

            // Entries with no object or no Cell are skipped, so RowEntries can be shorter than the
            // form's row list while keeping its order.
            var rows = af.TM1RptRowsOrdered;
            if (rows != null)
            {
                foreach (var r in rows)
                {
                    if (r == null || r.Cell == null) continue;
                    Excel.Range rCell = (Excel.Range)activeSheet.Cells[r.Cell.Row, r.Cell.Column];
                    snapshot.RowEntries.Add(new CellEntry
                    {
                        Dimension = r.Dimension,
                        Row = r.Cell.Row,
                        Column = r.Cell.Column,
                        Formula = rCell.Formula as string,
                    });
                }
            }

            var columns = af.TM1RptColumnsOrdered;
            // A null list and an empty list are handled alike: both set HasNoColumns and leave
            // ColumnEntries empty.
            if (columns != null && columns.Count > 0)
            {
                foreach (var c in columns)
                {
                    if (c == null || c.Cell == null) continue;
                    Excel.Range cCell = (Excel.Range)activeSheet.Cells[c.Cell.Row, c.Cell.Column];
                    snapshot.ColumnEntries.Add(new CellEntry
                    {
                        Dimension = c.Dimension,
                        Row = c.Cell.Row,
                        Column = c.Cell.Column,
                        Formula = cCell.Formula as string,
                    });
                }
            }
            else
            {
                snapshot.HasNoColumns = true;
            }

            snapshot.Completed = true;
            return snapshot;
        }

        /// <summary>Run <paramref name="work"/> on the macro thread with EnableEvents/ScreenUpdating guarded; rebuild on exit.</summary>
        public static Task<ToolResult> RunOnMacroThread(Action<Excel.Worksheet> work, string resultText)
        {
            return AfColumnHelper.OnMacro<ToolResult>(() =>
            {
                var excelApp = (Excel.Application)ExcelDnaUtil.Application;
                Excel.Worksheet sheet = (Excel.Worksheet)excelApp.ActiveSheet;
                // These defaults are what get restored if reading the current setting throws.
                bool prevEventsState = true, prevScreenState = true;
                try { prevEventsState = excelApp.EnableEvents; } catch { }
                try { prevScreenState = excelApp.ScreenUpdating; } catch { }
                // The finally block restores both settings even when work throws; that exception
                // then leaves the delegate and the rebuild is skipped.
                try
                {
                    try { excelApp.EnableEvents = false; } catch { }
                    try { excelApp.ScreenUpdating = false; } catch { }
                    work(sheet);
                }
                finally
                {
                    try { excelApp.ScreenUpdating = prevScreenState; } catch { }
                    try { excelApp.EnableEvents = prevEventsState; } catch { }
                }
                // The rebuild runs only after work returns; its exception is turned into a failed
                // result carrying the message rather than rethrown.
                try { Commands.RebuildSheet(); }
                catch (Exception ex)
                {
                    return ToolResult.Fail("rebuild failed: " + ex.Message);
                }
                return ToolResult.Ok(resultText);
            });
        }

        /// <summary>
        /// Write <paramref name="values"/> down the first column of the helper sheet
        /// for <paramref name="instance"/> and return the absolute external address.
        /// </summary>
        public static string WriteColumn(string instance, List<string> values)
        {
            Excel.Worksheet sheet = PrepareSheet(instance);
            // Max keeps the range at least one cell, so an empty list writes a blank A1 and
            // returns its address; three values fill A1:A3.
            int count = Math.Max(1, values.Count);
            Excel.Range origin = (Excel.Range)sheet.Cells[1, 1];
            Excel.Range bottom = (Excel.Range)sheet.Cells[count, 1];
            Excel.Range range = sheet.Range[origin, bottom];
            // A rows-by-one array lets a single Value2 assignment fill the whole column.
            var arr = new object[count, 1];
            for (int i = 0; i < values.Count; i++)
            {
                arr[i, 0] = values[i];
            }
            range.Value2 = arr;
            // Absolute row and column plus external=true yield an address that includes workbook
            // and sheet names, so it resolves from any sheet.
            return range.get_Address(true, true, Excel.XlReferenceStyle.xlA1, true);
        }

        /// <summary>
        /// Write a single value to A1 of the helper sheet for <paramref name="instance"/>
        /// and return the absolute external address.
        /// </summary>
        public static string WriteCell(string instance, string value)
        {
            Excel.Worksheet sheet = PrepareSheet(instance);
            Excel.Range cell = (Excel.Range)sheet.Cells[1, 1];
            cell.Value2 = value;
            return cell.get_Address(true, true, Excel.XlReferenceStyle.xlA1, true);
        }

        /// <summary>
        /// Sheet names are matched case-insensitively, the same way Excel compares them.
        /// </summary>
        private static Excel.Worksheet PrepareSheet(string instance)
        {
            Excel.Workbook workbook = ((Excel.Application)ExcelDnaUtil.Application).ActiveWorkbook;
            var sheetName = ResolveSheetName(instance);
            Excel.Worksheet ws = null;

            foreach (Excel.Worksheet sheet in workbook.Worksheets)
            {
                if (string.Equals(sheet.Name, sheetName, StringComparison.OrdinalIgnoreCase))
                {
                    ws = sheet;
                    break;
                }
            }

            if (ws == null)
            {
                ws = (Excel.Worksheet)workbook.Worksheets.Add();
                try
                {
                    // A rename failure is swallowed, leaving the new sheet under Excel's default
                    // name.
                    ws.Name = sheetName;
                }
                catch
                {
                }
            }

            // Clearing drops everything from the previous write, so a shorter column leaves no
            // stale rows below it.
            try { ws.Cells.Clear(); } catch { }
            try { ws.Visible = Excel.XlSheetVisibility.xlSheetHidden; } catch { }

            return ws;
        }

        private static string ResolveSheetName(string instance)
        {
            // Only letters, digits and underscores from the instance are appended to the fixed
            // prefix, e.g. "Plan-Dev 2" becomes the prefix followed by "PlanDev2".
            var safe = new StringBuilder("_af_ai_freeform");
            var raw = instance ?? "";
            foreach (var ch in raw)
            {
                if (char.IsLetterOrDigit(ch) || ch == '_')
                {
                    safe.Append(ch);
                }
            }

            var name = safe.ToString();
            // Excel caps sheet names at 31 characters; the 15-character prefix leaves room for 16
            // instance characters, so instances sharing those map to one sheet.
            return name.Length <= 31 ? name : name.Substring(0, 31);
        }
    }
}
