/*
 * Registers three Excel write tools with an ExcelToolExecutor, each needing user confirmation, and
 * implements their handlers. Each handler checks its JSON arguments on the calling thread and
 * returns a failed result at once, without touching Excel, when they are bad. It then hands the
 * real work to RunOnExcelMain, which runs it on Excel's main thread. Inside that work,
 * ResolveRange turns an optional sheet-qualified A1 address into a Range of the active workbook,
 * the value or block is written, and WidenColumnsToFit grows the touched columns. Any exception
 * during that work comes back as a failed ToolResult, not as a faulted task.
 */
namespace Pelbedex.TM1.AI.Tools.Excel
{
    using System;
    using System.Globalization;
    using System.Threading.Tasks;
    using ExcelDna.Integration;
    using Microsoft.Office.Interop.Excel;
    using Newtonsoft.Json.Linq;

    public static class WriteTools
    {
        /// <summary>
        /// Upper bound, in Excel column-width units, for how far AutoFit may grow a column; a
        /// column that was already wider keeps its width.
        /// </summary>
        public const double MaxFittedColumnWidth = 60d;

        /// <summary>
        /// Must run before the executor dispatches any of these tool names; each handler receives
        /// only the call's Arguments object.
        /// </summary>
        public static void Register(ExcelToolExecutor exec)
        {
            exec.AddTool(
                new ToolDefinition
                {
                    Name = "write_cell_data",
                    Description = "Write a single value, formula, or clear content on an Excel cell. Requires user confirmation. Use 'write_grid_data' for many cells at once.",
                    Parameters = JObject.Parse(@"{
""type"":""object"",""properties"":{
""address"":{""type"":""string"",""description"":""A1 reference, optionally with sheet name, e.g. 'Sheet1!D12'.""},
""value"":{""type"":""string"",""description"":""Value or formula to write. If it starts with '=', it's treated as a formula. Empty string clears the cell.""}
},""required"":[""address"",""value""]}"),
                    RequiresConfirmation = true,
                    Category = "ExcelWrite",
                    HumanLabel = "Write a cell"
                },
                d => WriteCellData(d.Arguments));

            exec.AddTool(
                new ToolDefinition
                {
                    Name = "write_grid_data",
                    Description = "BULK write: paste a 2D block of data starting at a top-left address. Much faster than many write_cell_data calls. Requires user confirmation.",
                    Parameters = JObject.Parse(@"{
""type"":""object"",""properties"":{
""address"":{""type"":""string"",""description"":""Top-left A1 reference, e.g. 'Sheet1!A1'.""},
""data"":{""type"":""array"",""description"":""Array of rows; each row array of cell strings, e.g. [[\""Region\"",\""Total\""],[\""US\"",\""100\""],[\""EU\"",\""80\""]]. Values starting with '=' are formulas.""}
},""required"":[""address"",""data""]}"),
                    RequiresConfirmation = true,
                    Category = "ExcelWrite",
                    HumanLabel = "Paste a block of cells"
                },
                d => WriteGridData(d.Arguments));

            exec.AddTool(
                new ToolDefinition
                {
                    Name = "write_format_data",
                    Description = "Clear formatting or values on a range, or reset both. Requires user confirmation.",
                    Parameters = JObject.Parse(@"{
""type"":""object"",""properties"":{
""address"":{""type"":""string"",""description"":""A1 range to format.""},
""operation"":{""type"":""string"",""enum"":[""clear_format"",""clear_value"",""clear_value_and_format""],""description"":""What to remove from the range.""}
},""required"":[""address"",""operation""]}"),
                    RequiresConfirmation = true,
                    Category = "ExcelWrite",
                    HumanLabel = "Clear cell formatting"
                },
                d => WriteFormatData(d.Arguments));
        }

        private static Task<ToolResult> WriteCellData(JObject d)
        {
            var address = (string)d["address"];
            // ToString keeps non-string JSON values usable: a numeric 42 arrives as "42" (in the
            // invariant culture), and Apply later coerces it back to a number.
            var value = TokenText(d["value"]);
            if (string.IsNullOrEmpty(address))
                return Task.FromResult(ToolResult.Fail("'address' is required."));
            // A missing 'value' key is rejected here; every other string goes on to Apply.
            if (value == null)
                return Task.FromResult(ToolResult.Fail("'value' is required"));

            return RunOnExcelMain(() =>
            {
                var app = ExcelToolExecutor.GetExcelApplication();
                var target = ResolveRange(app, address);
                Apply(target, value);
                // Widening runs after the write so that AutoFit measures the new content.
                WidenColumnsToFit(target);
                return ToolResult.Ok($"Wrote to {AddressOf(target)}: {value}");
            });
        }

        private static Task<ToolResult> WriteGridData(JObject d)
        {
            var address = (string)d["address"];
            var dataArr = d["data"] as JArray;
            if (string.IsNullOrEmpty(address))
                return Task.FromResult(ToolResult.Fail("'address' is required."));

            // Coercion happens before anything is queued, so a malformed block fails fast and the
            // closure captures an array that is ready to write.
            var rect = BuildBlock(dataArr);
            if (rect == null)
                return Task.FromResult(ToolResult.Fail("'data' must be a non-empty array of arrays"));

            int rows = rect.GetLength(0), cols = rect.GetLength(1);

            return RunOnExcelMain(() =>
            {
                var topLeft = ResolveRange(ExcelToolExecutor.GetExcelApplication(), address);
                // Resizing from the first cell means only the top-left of the given address
                // matters: 'B2:C3' with a 3×4 block writes B2:E4.
                var target = ((Range)topLeft.Cells[1, 1]).Resize[rows, cols];
                // A single Value2 assignment writes the whole rectangle in one interop call, which
                // is why this is faster than writing cell by cell.
                target.Value2 = rect;
                WidenColumnsToFit(target);
                return ToolResult.Ok($"Wrote {rows} rows × {cols} cols starting at {AddressOf(target)}");
            });
        }

        private static Task<ToolResult> WriteFormatData(JObject d)
        {
            var address = (string)d["address"];
            // A missing operation becomes empty, and case and surrounding spaces are ignored, so '
            // Clear_Format ' matches clear_format.
            var operationSource = (string)d["operation"] ?? "";
            var operation = operationSource.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(address))
                return Task.FromResult(ToolResult.Fail("'address' is required."));

            return RunOnExcelMain(() =>
            {
                var app = ExcelToolExecutor.GetExcelApplication();
                var target = ResolveRange(app, address);
                switch (operation)
                {
                    case "clear_format": target.ClearFormats(); break;
                    case "clear_value_and_format": target.Clear(); break;
                    case "clear_value": target.ClearContents(); break;
                    // Every other operation string, an empty one included, is rejected.
                    default: return ToolResult.Fail("'operation' must be clear_format, clear_value or clear_value_and_format");
                }
                return ToolResult.Ok($"Applied {operation} on {AddressOf(target)}");
            });
        }

        /// <summary>
        /// Splits "Sheet1!A1" into ("Sheet1", "A1"). Quotes around the sheet name are removed.
        /// Sheet is null when the address has no !, i.e. names the active sheet.
        /// </summary>
        public static void SplitSheetAndLocal(string address, out string sheet, out string local)
        {
            sheet = null;
            local = address ?? "";

            // LastIndexOf keeps a ! that sits inside a quoted sheet name with the sheet part. For
            // 'Q1 Data'!B2 the last ! is at index 9, so the sheet becomes Q1 Data once its quotes
            // are trimmed, and local becomes B2.
            int bang = local.LastIndexOf('!');
            if (bang < 0)
                return; // no sheet reference

            sheet = local.Substring(0, bang).Trim().Trim('\'');
            local = local.Substring(bang + 1);

            if (sheet.Length == 0)
                sheet = null; // degenerate "!A1" means current sheet
        }

        /// <summary>The token as text; a JSON number is written in the invariant culture, which CoerceScalar reads back.</summary>
        private static string TokenText(JToken t)
        {
            if (t is JValue v) return v.ToString(CultureInfo.InvariantCulture);
            return t?.ToString();
        }

        /// <summary>
        /// A bare number is written as a real number instead of quoted text.
        /// </summary>
        public static object CoerceScalar(string raw)
        {
            if (raw == null)
                return null;

            // NumberStyles.Any with the invariant culture accepts forms such as 1,234.5, (12) or
            // 1e3 and turns them into 1234.5, -12 and 1000; anything that does not parse stays a
            // string.
            if (double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out double number))
                return number;

            return raw;
        }

        /// <summary>
        /// Jagged to rectangular. Missing and null cells are left empty.
        /// </summary>
        public static object[,] BuildBlock(JArray rows)
        {
            if (rows == null || rows.Count == 0)
                return null;

            int rowCount = rows.Count;
            int colCount = 0;
            // The width is the length of the longest row. A row that is not an array counts as one
            // column and is written into it. Example: [["a"],["b","c","d"]] gives a 2×3 block.
            foreach (var r in rows)
                colCount = Math.Max(colCount, (r as JArray)?.Count ?? 1);

            // Reached when every row is an empty array.
            if (colCount == 0)
                return null;

            var rect = new object[rowCount, colCount];
            for (int i = 0; i < rowCount; i++)
            {
                var row = rows[i] as JArray ?? new JArray(rows[i]);
                for (int j = 0; j < colCount; j++)
                {
                    // Short rows are padded with null, which leaves those cells empty.
                    string s = j < row.Count ? TokenText(row[j]) : null;
                    // Formulas are passed through unchanged.
                    rect[i, j] = s != null && s.StartsWith("=")
                        ? s
                        : CoerceScalar(s);
                }
            }
            return rect;
        }

        public static void WidenColumnsToFit(Range written)
        {
            try
            {
                // Iterating Columns yields one single-column Range for each column of the written
                // area, so each column is fitted on its own.
                foreach (Range column in written.Columns)
                {
                    double widthBefore = Convert.ToDouble(column.ColumnWidth, CultureInfo.InvariantCulture);

                    column.Columns.AutoFit();

                    double widthAfter = Convert.ToDouble(column.ColumnWidth, CultureInfo.InvariantCulture);
                    // Columns are never narrowed, and AutoFit growth is capped. A column 8.43 wide
                    // that fits to 100 ends at 60, one already 70 wide that fits to 100 stays at
                    // 70, and one that fits down to 5 goes back to 8.43.
                    if (widthAfter < widthBefore)
                        column.ColumnWidth = widthBefore;
                    else if (widthAfter > MaxFittedColumnWidth)
                        column.ColumnWidth = Math.Max(widthBefore, MaxFittedColumnWidth);
                }
            }
            catch
            {
                // Purely cosmetic - never fail a write because the column could not be measured.
            }
        }

        private static void Apply(Range cell, string value)
        {
            // A leading '=' goes through Formula; anything else is coerced so that numeric text
            // lands as a number.
            if (value.StartsWith("="))
                cell.Formula = value;
            else
                cell.Value2 = CoerceScalar(value); // "2025" -> 2025, "=A1+1" needs Formula
        }

        private static Range ResolveRange(Application app, string address)
        {
            SplitSheetAndLocal(address, out var sheetName, out var local);

            Worksheet sheet;
            // With no sheet part, the range comes from whichever sheet is active when the queued
            // work runs.
            if (sheetName == null)
            {
                sheet = app.ActiveSheet as Worksheet;
                if (sheet == null)
                    throw new Exception("No active worksheet.");
            }
            else
            {
                // A named sheet is searched for only in the active workbook; an unknown name
                // throws, and RunOnExcelMain turns that into a failed result.
                sheet = FindWorksheet(app, sheetName);
                if (sheet == null)
                    throw new Exception($"Worksheet not found: {sheetName}.");
            }

            return sheet.get_Range(local);
        }

        // Looks up a sheet of the active workbook by name, ignoring case.
        private static Worksheet FindWorksheet(Application app, string sheetRef)
        {
            var book = app.ActiveWorkbook;
            if (book == null)
                return null;

            foreach (Worksheet s in book.Worksheets)
            {
                // The match is ordinal and ignores case, so sheet1 finds Sheet1; the first match
                // in workbook order wins.
                if (string.Equals(s.Name, sheetRef, StringComparison.OrdinalIgnoreCase))
                    return s;
            }

            return null;
        }

        private static string AddressOf(Range range)
        {
            try
            {
                // Gives an unanchored address qualified with the sheet, such as Sheet1!B2:E4
                // rather than $B$2:$E$4.
                return range.Worksheet.Name + "!" + range.get_Address(false, false, XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
            }
            catch
            {
                // If the sheet name cannot be read, falls back to the plain address in Excel's
                // default absolute form.
                return range.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
            }
        }

        /// <summary>
        /// Runs <paramref name="work"/> on Excel's main thread and surfaces any failure as a failed ToolResult.
        /// </summary>
        private static Task<ToolResult> RunOnExcelMain(Func<ToolResult> work)
        {
            var tcs = new TaskCompletionSource<ToolResult>();

            // QueueAsMacro holds the delegate until Excel can run macro-context code, and the
            // returned task completes only after that.
            ExcelAsyncUtil.QueueAsMacro(
                () =>
                {
                    try
                    {
                        tcs.SetResult(work());
                    }
                    catch (Exception ex)
                    {
                        // Because of this catch, once the work runs the task completes with a
                        // ToolResult whether or not the work threw.
                        tcs.SetResult(ToolResult.Fail("Excel write failed: " + ex.Message));
                    }
                });

            return tcs.Task;
        }
    }
}
