/*
 * Registers three Excel write tools, for setting one cell, writing a rectangular block and
 * clearing a range, and marks each with RequiresConfirmation. Each handler checks its arguments on
 * the calling thread and fails at once when required input is missing. It then hands the interop
 * work to RunOnExcelThread, which queues it as an Excel macro and completes a task with the
 * result, or with a failure built from the exception message. ResolveRange maps addresses through
 * SplitSheetAndLocal to a named sheet of the active workbook or to the active sheet. CoerceScalar
 * and BuildBlock store numeric text as doubles and keep text starting with abo.aic.Fr() as a
 * formula.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ExcelDna.Integration;

namespace Pelbedex.TM1.AI.Tools.Excel
{
    /// <summary>
    /// write tools. registered with RequiresConfirmation=true.
    /// </summary>
    public static class WriteTools
    {
        public static void Register(ExcelToolExecutor exec)
        {
            exec.Register(new ToolDefinition
            {
                Name = abo.aic.Pd(),
                Description = abo.aic.PE(),
                Parameters = JObject.Parse(abo.aic.Pe()),
                RequiresConfirmation = true,
                Category = abo.aic.OP(),
                HumanLabel = abo.aic.PF()
            }, call => WriteCell(call.Arguments));

            exec.Register(new ToolDefinition
            {
                Name = abo.aic.Pf(),
                Description = abo.aic.PG(),
                Parameters = JObject.Parse(abo.aic.Pg()),
                RequiresConfirmation = true,
                Category = abo.aic.OP(),
                HumanLabel = abo.aic.PH()
            }, call => WriteBlock(call.Arguments));

            exec.Register(new ToolDefinition
            {
                Name = abo.aic.Ph(),
                Description = abo.aic.PI(),
                Parameters = JObject.Parse(abo.aic.Pi()),
                RequiresConfirmation = true,
                Category = abo.aic.OP(),
                HumanLabel = abo.aic.PJ()
            }, call => ClearCells(call.Arguments));
        }

        static Task<ToolResult> WriteCell(JObject args)
        {
            string range = (string)args[abo.aic.Pj()];
            // TokenText formats JSON numbers with the invariant culture, so 1.5 arrives as "1.5"
            // and CoerceScalar turns it back into the double 1.5.
            string value = TokenText(args[abo.aic.nv()]);
            if (string.IsNullOrEmpty(range)) return Task.FromResult(ToolResult.Fail(abo.aic.PK()));
            // Only a missing value argument fails here; an empty string passes and is written.
            if (value == null) return Task.FromResult(ToolResult.Fail(abo.aic.Pk()));

            // Range resolution and the write happen inside the queued delegate so the interop
            // objects are used only on Excel's macro thread. A bad sheet name or address throws
            // there and becomes a failed result.
            return RunOnExcelThread(() =>
            {
                var app = ExcelToolExecutor.Excel();
                var target = ResolveRange(app, range);
                SetValueOrFormula(target, value);
                return ToolResult.Ok(abo.aic.aAE() + Addr(target) + abo.aic.NB() + value);
            });
        }

        static Task<ToolResult> WriteBlock(JObject args)
        {
            string range = (string)args[abo.aic.PL()];
            JArray rows = args[abo.aic.Pl()] as JArray;
            if (string.IsNullOrEmpty(range)) return Task.FromResult(ToolResult.Fail(abo.aic.PM()));

            // The block is built before anything is queued, so missing or empty rows fail without
            // touching Excel.
            object[,] block = BuildBlock(rows);
            if (block == null) return Task.FromResult(ToolResult.Fail(abo.aic.Pm()));
            int rowCount = block.GetLength(0), colCount = block.GetLength(1);

            return RunOnExcelThread(() =>
            {
                var app = ExcelToolExecutor.Excel();
                // Only the top-left cell of the given range is used, and the write area is resized
                // to the block. For example, "B2:C3" with a 3-row, 4-column block writes B2:E4.
                var topLeft = ResolveRange(app, range).Cells[1, 1] as Microsoft.Office.Interop.Excel.Range;
                var target = topLeft.Resize[rowCount, colCount];
                target.Value2 = block;
                return ToolResult.Ok(abo.aic.aAE() + rowCount + abo.aic.oo() + colCount + abo.aic.aAe() + Addr(target));
            });
        }

        static Task<ToolResult> ClearCells(JObject args)
        {
            string range = (string)args[abo.aic.OV()];
            // The mode defaults to abo.aic.Pn() and is trimmed and lower-cased before comparison.
            // Any mode other than the abo.aic.aAF() or abo.aic.PB() values falls through to
            // ClearContents.
            string what = ((string)args[abo.aic.PN()] ?? abo.aic.Pn()).Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(range)) return Task.FromResult(ToolResult.Fail(abo.aic.Ov()));

            return RunOnExcelThread(() =>
            {
                var app = ExcelToolExecutor.Excel();
                var target = ResolveRange(app, range);
                if (what == abo.aic.aAF()) target.ClearFormats();
                else if (what == abo.aic.PB()) target.Clear();
                else target.ClearContents();
                return ToolResult.Ok(abo.aic.aAf() + what + abo.aic.aAG() + Addr(target));
            });
        }

        /// <summary>
        /// Each queued delegate calls SetResult exactly once, even when fn throws, so the task
        /// always completes, but only after Excel runs the queued macro.
        /// </summary>
        static Task<ToolResult> RunOnExcelThread(Func<ToolResult> fn)
        {
            var tcs = new TaskCompletionSource<ToolResult>();
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                try { tcs.SetResult(fn()); }
                catch (Exception ex) { tcs.SetResult(ToolResult.Fail(abo.aic.XI() + ex.Message)); }
            });
            return tcs.Task;
        }

        static void SetValueOrFormula(Microsoft.Office.Interop.Excel.Range target, string raw)
        {
            // Text starting with abo.aic.Fr() goes to Formula unchanged. Any other text goes to
            // Value2 as a double when it parses, or as text otherwise.
            if (raw.StartsWith(abo.aic.Fr())) target.Formula = raw;
            else target.Value2 = CoerceScalar(raw);
        }

        static Microsoft.Office.Interop.Excel.Range ResolveRange(Microsoft.Office.Interop.Excel.Application app, string address)
        {
            // For example, "Data!A1" looks up the sheet "Data", while "A1" has no sheet part and
            // targets the active sheet.
            SplitSheetAndLocal(address, out string sheetName, out string local);
            Microsoft.Office.Interop.Excel.Worksheet sheet;
            if (sheetName == null)
            {
                var active = app.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
                // ActiveSheet is not a Worksheet when, for example, a chart sheet is active, and
                // that case throws.
                if (active == null) throw new Exception(abo.aic.OX());
                sheet = active;
            }
            else
            {
                sheet = FindSheet(app, sheetName);
                if (sheet == null) throw new Exception(abo.aic.Ox() + sheetName + abo.aic.fo());
            }
            return sheet.Range[local];
        }

        /// <summary>
        /// Searches only the active workbook and compares names ignoring case. It returns null when
        /// no workbook is open or no sheet matches.
        /// </summary>
        static Microsoft.Office.Interop.Excel.Worksheet FindSheet(Microsoft.Office.Interop.Excel.Application app, string name)
        {
            var wb = app.ActiveWorkbook;
            if (wb == null) return null;
            foreach (Microsoft.Office.Interop.Excel.Worksheet ws in wb.Worksheets)
                if (string.Equals(ws.Name, name, StringComparison.OrdinalIgnoreCase)) return ws;
            return null;
        }

        static string Addr(Microsoft.Office.Interop.Excel.Range r)
        {
            // Gives "Sheet!A1"-style text. If reading the sheet name throws, it falls back to the
            // bare absolute address.
            try { return r.Worksheet.Name + abo.aic.Hg() + r.get_Address(false, false, XlReferenceStyle.xlA1); }
            catch { return r.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1); }
        }

        /// <summary>splits "Sheet1!A3" / "'My Sheet'!A3:B5" into (sheet, local). no "!" = active sheet.</summary>
        public static void SplitSheetAndLocal(string address, out string sheet, out string local)
        {
            sheet = null;
            local = address ?? abo.aic.y();
            // Splitting at the last '!' keeps a '!' inside a quoted sheet name in the sheet part.
            // For example, "'My Sheet'!A3:B5" becomes sheet "My Sheet" and local "A3:B5".
            int i = local.LastIndexOf('!');
            if (i < 0) return;
            sheet = local.Substring(0, i).Trim().Trim('\'');
            local = local.Substring(i + 1);
            // An empty sheet part, as in "!A1", becomes null, so ResolveRange uses the active
            // sheet.
            if (sheet.Length == 0) sheet = null;
        }

        /// <summary>coerces a raw value string to a typed .NET value: double where numeric, else string.</summary>
        public static object CoerceScalar(string raw)
        {
            if (raw == null) return null;
            // NumberStyles.Any with the invariant culture accepts forms such as "1,234.5"
            // (1234.5), "1e3" (1000) and " 12 " (12). Anything that fails to parse stays a string.
            if (double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out double n)) return n;
            return raw;
        }

        private static string TokenText(JToken t)
        {
            // JValue text uses the invariant culture, so 0.5 becomes "0.5" on any locale and
            // CoerceScalar can parse it. Objects and arrays fall through to their JSON text, and a
            // null token gives null.
            if (t is JValue v) return v.ToString(CultureInfo.InvariantCulture);
            return t?.ToString();
        }

        /// <summary>
        /// builds a 2D block for Range.Value2 assignment.
        /// jagged rows are padded with empty values; formula cells are kept as formulas.
        /// </summary>
        public static object[,] BuildBlock(JArray rows)
        {
            if (rows == null || rows.Count == 0) return null;
            int maxCols = 0;
            // A row that is not an array counts as one column. For example, rows [[1,2,3],"x"]
            // give maxCols 3.
            foreach (var r in rows) maxCols = Math.Max(maxCols, (r as JArray)?.Count ?? 1);
            // This is reached only when every row is an empty array.
            if (maxCols == 0) return null;

            var block = new object[rows.Count, maxCols];
            for (int i = 0; i < rows.Count; i++)
            {
                // A scalar row is wrapped into a one-element row, so "x" fills column 0 and the
                // rest of that row stays empty.
                var row = rows[i] as JArray ?? new JArray(rows[i]);
                for (int j = 0; j < maxCols; j++)
                {
                    // Short rows fill missing columns with null, which leaves those cells empty.
                    string raw = j < row.Count ? TokenText(row[j]) : null;
                    // Formula text is stored as-is so numeric coercion never touches it.
                    // Everything else goes through CoerceScalar, and null padding stays null.
                    block[i, j] = (raw != null && raw.StartsWith(abo.aic.Fr())) ? raw : CoerceScalar(raw);
                }
            }
            return block;
        }
    }
}
