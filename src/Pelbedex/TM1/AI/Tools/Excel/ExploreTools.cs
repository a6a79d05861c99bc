/*
 * Exposes four Excel tools to the tool executor. Three of them read the active workbook and one
 * moves the selection. Register pairs each ToolDefinition with a handler that pulls arguments from
 * the call's JSON and passes them to Inspect, ListSheets, Find or Select. Every handler goes
 * through RunOnMain, which queues the work in Excel's macro context and turns any exception into a
 * failed ToolResult. Inspect and Select share ResolveRange and FindSheet to turn 'Sheet!Address'
 * text into a range, falling back to the active sheet when no sheet part is given.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using ExcelDna.Integration;
using Newtonsoft.Json.Linq;
using ExcelInterop = Microsoft.Office.Interop.Excel;

namespace Pelbedex.TM1.AI.Tools.Excel
{
    // Read-only workbook exploration: inspect ranges, list sheets, find cells, navigate.
    public static class ExploreTools
    {
        const int MaxCells = 400;   // cap cells inspected per range read
        const int MaxFind = 100;    // cap matches returned by find_cells

        /// <summary>
        /// Handlers cast arguments straight from the JSON, so a missing "address" arrives as null
        /// and is rejected inside Inspect or Select rather than here.
        /// </summary>
        public static void Register(ExcelToolExecutor exec)
        {
            exec.Register(new ToolDefinition
            {
                Name = "inspect_range",
                Description = "Inspect a worksheet range in detail: for every non-empty cell, its address, value and any formula. Use this to understand the existing layout and the formulas behind it. Range is 'Sheet!Address' or a Range) defined name.",
                Parameters = JObject.Parse(@"{ ""type"":""object"", ""properties"":{ ""address"":{""type"":""string"","
                    + @"""description"":""Range as 'Sheet1!A1:F20' or a named range.""} }, ""required"":[""address""] }"),
                RequiresConfirmation = false, Category = "Excel", HumanLabel = "Inspect Excel range"
            }, c => RunOnMain(() => Inspect((string)c.Arguments["address"])));

            exec.Register(new ToolDefinition
            {
                Name = "list_sheets",
                Description = "List all worksheets in the active workbook with their used ranges.",
                Parameters = new JObject(), RequiresConfirmation = false, Category = "Excel", HumanLabel = "List Excel sheets"
            }, _ => RunOnMain(() => ListSheets()));

            exec.Register(new ToolDefinition
            {
                Name = "find_cells",
                Description = "Find cells whose displayed value or formula text contains a string. Returns matching addresses (up to 100). Optionally restrict to one sheet.",
                Parameters = JObject.Parse(@"{ ""type"":""object"",""properties"":{"
                    + @"""text"":{""type"":""string"",""description"":""Text to search for (case-insensitive)""},"
                    + @"""match"":{""type"":""string"",""description"":""'any' to search displayed values and formulas (default), or 'exact' for a whole-cell match""},"
                    + @"""sheet"":{""type"":""string"",""description"":""Optional sheet name to limit the search""}},""required"":[""text""] }"),
                RequiresConfirmation = false, Category = "Excel", HumanLabel = "Find text in Excel"
            }, c => RunOnMain(() => Find(c.Arguments)));

            // select_range changes only the active sheet and the selection, not cell contents, and
            // like the read tools it is registered without confirmation.
            exec.Register(new ToolDefinition
            {
                Name = "select_range",
                Description = "Activate a sheet and select a range so it is visible and highlighted in Excel.",
                Parameters = JObject.Parse(@"{ ""type"":""object"",""properties"":{""address"":{""type"":""string"",""description"":""'Sheet!Target'""}},""required"":[""address""] }"),
                RequiresConfirmation = false, Category = "Excel", HumanLabel = "Select Excel cells"
            }, c => RunOnMain(() => Select((string)c.Arguments["address"])));
        }

        /// <summary>
        /// Lists every non-empty cell in the range, up to MaxCells. Empty cells are skipped and do
        /// not count toward the cap.
        /// </summary>
        static ToolResult Inspect(string address)
        {
            if (string.IsNullOrEmpty(address)) return ToolResult.Fail("address is required.");
            // ResolveRange throws when the sheet cannot be found or the address is invalid, and
            // RunOnMain turns that into a failed result carrying the message.
            var range = ResolveRange(ExcelToolExecutor.App, address);
            var sheet = range.Worksheet;
            int rows = range.Rows.Count, cols = range.Columns.Count;
            // rows * cols is the full cell count of the range. Once MaxCells cells have been
            // listed, it gives an upper bound on the cells left over. Example: 30 x 20 = 600 cells, so 400
            // are listed and 200 reported as not shown.
            int total = rows * cols;
            var sb = new StringBuilder();
            sb.Append("Sheet: ").AppendLine(sheet.Name);
            sb.Append("Range: ").AppendLine(range.get_Address(false, false, ExcelInterop.XlReferenceStyle.xlA1, Type.Missing, Type.Missing));
            sb.Append("Size: ").Append(rows).Append(" x ").AppendLine(cols.ToString());
            sb.AppendLine("Non-empty cells (address = value, [formula if any]):");

            int shown = 0;
            // Only the part of the range within the sheet's used range is walked, so whole
            // columns or sheets do not walk millions of empty cells.
            var used = range.Application.Intersect(range, sheet.UsedRange);
            // Intersect yields null when the range lies wholly outside the used range, for example
            // Z100 on a sheet used only in A1:C10, and then only the header lines are returned.
            if (used != null)
            foreach (ExcelInterop.Range cell in used.Cells)
            {
                // Value2 is null for empty cells, and skipping them before the cap check keeps
                // them from counting toward MaxCells.
                if (cell.Value2 == null) continue;
                // The cap is tested only when a further non-empty cell turns up, so a range with
                // exactly 400 non-empty cells prints all of them and no "more cells" note.
                if (shown >= MaxCells) { sb.Append("  ... (").Append(total - shown).AppendLine(" more cells not shown)"); break; }
                sb.Append("  ").Append(cell.get_Address(false, false, ExcelInterop.XlReferenceStyle.xlA1, Type.Missing, Type.Missing))
                  .Append(" = ").Append(cell.Value2 ?? "");
                // Formula is read only when HasFormula is true, so constant cells show just their
                // value.
                if (cell.HasFormula) sb.Append("   [formula: ").Append((string)cell.Formula).Append("]");
                sb.AppendLine();
                shown++;
            }
            return ToolResult.Ok(sb.ToString());
        }

        /// <summary>
        /// Lists the worksheets of the active workbook in collection order. It tags the sheet whose
        /// name equals the active sheet's, and any sheet whose visibility is not xlSheetVisible,
        /// which covers both hidden and very hidden sheets.
        /// </summary>
        static ToolResult ListSheets()
        {
            var app = ExcelToolExecutor.App;
            var wb = app.ActiveWorkbook;
            if (wb == null) return ToolResult.Fail("No workbook is open.");
            // ActiveSheet can be a chart sheet, in which case the cast gives null and no worksheet
            // gets the [active] tag.
            var active = app.ActiveSheet as ExcelInterop.Worksheet;
            var sb = new StringBuilder();
            sb.Append("Workbook: ").Append(wb.Name).Append(" (").Append(wb.Worksheets.Count).AppendLine(" sheets)");
            foreach (ExcelInterop.Worksheet ws in wb.Worksheets)
            {
                sb.Append("  - ").Append(ws.Name);
                if (active != null && string.Equals(ws.Name, active.Name, StringComparison.Ordinal)) sb.Append("  [active]");
                if (ws.Visible != ExcelInterop.XlSheetVisibility.xlSheetVisible) sb.Append("  [hidden]");
                // If reading the used range throws, that sheet is reported as (empty) and the
                // listing carries on with the next sheet.
                try
                {
                    var used = ws.UsedRange;
                    sb.Append("  used ").Append(used.get_Address(false, false, ExcelInterop.XlReferenceStyle.xlA1, Type.Missing, Type.Missing))
                      .Append(" (").Append(used.Rows.Count).Append(" rows x ").Append(used.Columns.Count).Append(")");
                }
                catch { sb.Append("  (empty)"); }
                sb.AppendLine();
            }
            return ToolResult.Ok(sb.ToString());
        }

        /// <summary>
        /// Walks each worksheet's used range row by row, then column by column. It stops adding
        /// hits once MaxFind matches are collected.
        /// </summary>
        static ToolResult Find(JObject args)
        {
            string text = (string)args["text"];
            if (string.IsNullOrEmpty(text)) return ToolResult.Fail("find_cells needs text.");
            // Exact mode compares the trimmed cell text with the query as given, ignoring case.
            bool exact = string.Equals((string)args["match"], "exact", StringComparison.OrdinalIgnoreCase);
            // "value" searches only raw values and "formula" only formula text. Any other string
            // besides "any" leaves both flags false, so nothing matches.
            string mode = ((string)args["mode"] ?? "any").Trim().ToLowerInvariant(); // 'any' | 'value' | 'formula'
            bool searchValues = mode == "value" || mode == "any";
            bool searchFormulas = mode == "formula" || mode == "any";
            string onlySheet = (string)args["sheet"];
            var wb = ExcelToolExecutor.App.ActiveWorkbook;
            if (wb == null) return ToolResult.Fail("No workbook is open.");

            var sb = new StringBuilder();
            int count = 0;
            foreach (ExcelInterop.Worksheet ws in wb.Worksheets)
            {
                // The sheet filter ignores case; a name that matches no sheet gives the "No cells
                // match" result.
                if (!string.IsNullOrEmpty(onlySheet) && !string.Equals(ws.Name, onlySheet, StringComparison.OrdinalIgnoreCase)) continue;
                var used = ws.UsedRange;
                int firstRow = used.Row, firstCol = used.Column, nRows = used.Rows.Count, nCols = used.Columns.Count;
                object arr = used.Value2;       // one interop call; read every cell from this array
                // Formulas are fetched as one array only when they are searched; otherwise formArr
                // is null and CellAt returns null for every cell.
                object formArr = searchFormulas ? used.Formula : null;
                for (int r = 1; r <= nRows && count < MaxFind; r++)
                for (int c = 1; c <= nCols && count < MaxFind; c++)
                {
                    // Value2 holds raw values, so a cell formatted to show 12% is tested as its
                    // underlying number 0.12, not the text "12%".
                    string value = CellAt(arr, nRows, nCols, r, c)?.ToString();
                    string formula = CellAt(formArr, nRows, nCols, r, c) as string;
                    // Range.Formula returns the constant itself for a cell without a formula, so
                    // only text beginning with = counts as a formula here.
                    bool hasFormula = formula != null && formula.StartsWith("=");
                    bool hit = (searchValues && Matches(value, text, exact))
                            || (searchFormulas && hasFormula && Matches(formula, text, exact));
                    if (!hit) continue;
                    // r and c are 1-based offsets into the used range. If it starts at C5, then
                    // r=2, c=1 gives column 3 and row 6, that is C6.
                    string addr = ColumnLetter(firstCol + c - 1) + (firstRow + r - 1);
                    sb.Append("  - ").Append(ws.Name).Append('!').Append(addr).Append(" = ")
                        .Append(!hasFormula ? (value ?? "") : formula).AppendLine();
                    count++;
                }
            }
            if (count == 0) return ToolResult.Ok("No cells match '" + text + "'.");
            // Reaching MaxFind means further matches may exist, so the header reports "First 100
            // matches" instead of a total.
            string header = count >= MaxFind ? ("First " + MaxFind + " matches:") : (count + " match(es):");
            return ToolResult.Ok(header + " '" + text + "'\n" + sb);
        }

        /// <summary>
        /// Activates the range's sheet, then calls Goto with scroll set to true so the range is
        /// selected and brought into view.
        /// </summary>
        static ToolResult Select(string address)
        {
            if (string.IsNullOrEmpty(address)) return ToolResult.Fail("address is required.");
            var app = ExcelToolExecutor.App;
            var range = ResolveRange(app, address);
            ((ExcelInterop.Worksheet)range.Worksheet).Activate();
            app.Goto(range, true);
            return ToolResult.Ok("Selected " + RangeAddress(range));
        }

        /// <summary>
        /// Turns a 1-based column number into letters in base 26 with no zero digit. For 28, rem 1
        /// gives 'B' and col becomes 1; then rem 0 gives 'A', so the result is AB. 26 gives Z, and
        /// 0 or below gives ?.
        /// </summary>
        public static string ColumnLetter(int col)
        {
            if (col < 1) return "?";
            var sb = new StringBuilder();
            while (col > 0) { int rem = (col - 1) % 26; sb.Insert(0, (char)('A' + rem)); col = (col - 1) / 26; }
            return sb.ToString();
        }
        /// <summary>
        /// Null text never matches. The contains test is ordinal and case-insensitive; exact mode
        /// trims only the cell side, not the query.
        /// </summary>
        public static bool Matches(string text, string query, bool exact)
        {
            if (text == null) return false;
            return exact ? string.Equals(text.Trim(), query, StringComparison.OrdinalIgnoreCase)
                         : text.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Value2 of a multi-cell range is a 1-based 2D object array; an A1 range is a scalar.
        static object CellAt(object arr, int nRows, int nCols, int r, int c)
        {
            // A non-array value is a single-cell result and is returned only for position 1,1. A
            // null arr, when formulas were not requested, falls through to null.
            if (arr is object[,] m) return m[r, c];
            return (nRows == 1 && nCols == 1 && r == 1 && c == 1) ? arr : null;
        }

        /// <summary>
        /// Splits the address with WriteTools.SplitSheetAndLocal. With no sheet part the active
        /// worksheet is used; otherwise the sheet is looked up by name, ignoring case. Both failure
        /// cases throw and rely on the caller's RunOnMain to report the message.
        /// </summary>
        static ExcelInterop.Range ResolveRange(ExcelInterop.Application app, string address)
        {
            WriteTools.SplitSheetAndLocal(address, out string sheet, out string local);
            ExcelInterop.Worksheet ws;
            if (sheet == null)
            {
                ws = app.ActiveSheet as ExcelInterop.Worksheet;
                if (ws == null) throw new Exception("No active worksheet and no sheet name was given.");
            }
            else
            {
                ws = FindSheet(app, sheet);
                if (ws == null) throw new Exception("Sheet '" + sheet + "' not found.");
            }
            return ws.Range[local];
        }

        /// <summary>
        /// Returns the first worksheet in the active workbook whose name matches, ignoring case. It
        /// returns null when there is no match or no workbook is open.
        /// </summary>
        static ExcelInterop.Worksheet FindSheet(ExcelInterop.Application app, string name)
        {
            var wb = app.ActiveWorkbook;
            if (wb == null) return null;
            foreach (ExcelInterop.Worksheet ws in wb.Worksheets)
                if (string.Equals(ws.Name, name, StringComparison.OrdinalIgnoreCase)) return ws;
            return null;
        }

        /// <summary>
        /// Builds Sheet!A1 text without $ signs. If reading the sheet name throws, it falls back to
        /// Excel's default address form.
        /// </summary>
        static string RangeAddress(ExcelInterop.Range r)
        {
            try { return r.Worksheet.Name + "!" + r.get_Address(false, false, ExcelInterop.XlReferenceStyle.xlA1, Type.Missing, Type.Missing); }
            catch { return (string)r.get_Address(); }
        }

        static Task<ToolResult> RunOnMain(Func<ToolResult> fn)
        {
            // The completion source is always given a result, success or Fail, so awaiting callers
            // never see an exception. The task stays pending until Excel runs the queued macro.
            var tcs = new TaskCompletionSource<ToolResult>();
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                try { tcs.SetResult(fn()); } catch (Exception e) { tcs.SetResult(ToolResult.Fail("Excel error: " + e.Message)); }
            });
            return tcs.Task;
        }
    }
}
