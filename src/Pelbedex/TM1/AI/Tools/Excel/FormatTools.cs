/*
 * Provides the format_cells tool, which applies to a resolved range only those formatting
 * properties present in the call's JSON. Run checks the address, then queues the work through
 * RunOnMain so all interop happens in Excel's macro context. Each property is parsed by a small
 * helper (AsBool, AsDouble, TryParseOleColor, TryParseAlign, ApplyBorders). A property that is
 * absent or fails to parse is left untouched, and the names of applied properties are collected
 * for the result message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using ExcelDna.Integration;
using Newtonsoft.Json.Linq;
using ExcelInterop = Microsoft.Office.Interop.Excel;

namespace Pelbedex.TM1.AI.Tools.Excel
{
    // Cell formatting.
    public static class FormatTools
    {
        public static void Register(ExcelToolExecutor exec)
        {
            exec.Register(new ToolDefinition
            {
                Name = "format_cells",
                Description = "Apply formatting to a cell or range: bold/italic/colors/number format/alignment/font size/wrap text/borders/autofit. Only the properties you supply are changed.",
                Parameters = JObject.Parse(@"{ ""type"":""object"",""properties"":{"
                    + @"""address"":{""type"":""string"",""description"":""'Sheet!Target'""},"
                    + @"""bold"":{""type"":""boolean""},"
                    + @"""italic"":{""type"":""boolean""},"
                    + @"""numberFormat"":{""type"":""string"",""description"":""Excel number format, e.g. '#,##0.00' or '0.0%'""},"
                    + @"""fontColor"":{""type"":""string"",""description"":""Hex RGB, e.g. '1F4E79' (BGR order is handled for you)""},"
                    + @"""fill"":{""type"":""string"",""description"":""Hex RGB background color""},"
                    + @"""alignment"":{""type"":""string"",""description"":""'left' | 'center' | 'right' | 'general'""},"
                    + @"""fontSize"":{""type"":""number""},"
                    + @"""wrapText"":{""type"":""boolean""},"
                    + @"""borders"":{""type"":""string"",""description"":""'all' or 'outline'""},"
                    + @"""autofitColumn"":{""type"":""boolean""}},""required"":[""address""] }"),
                RequiresConfirmation = true, Category = "Excel", HumanLabel = "Format Excel cells"
            }, c => Run(c.Arguments));
        }

        /// <summary>
        /// A missing address fails at once without queuing anything. All other checks run inside
        /// the queued lambda, which captures args.
        /// </summary>
        static Task<ToolResult> Run(JObject args)
        {
            string address = (string)args["address"];
            if (string.IsNullOrEmpty(address)) return Task.FromResult(ToolResult.Fail("address is required."));
            return RunOnMain(() =>
            {
                var range = ResolveRange(ExcelToolExecutor.App, address);
                var changed = new List<string>();

                // AsBool returns null when the key is absent, so bold changes only when given, and
                // false actively clears bold.
                bool? bold = AsBool(args, "bold");
                if (bold.HasValue) { range.Font.Bold = bold.Value; changed.Add("bold"); }
                bool? italic = AsBool(args, "italic");
                if (italic.HasValue) { range.Font.Italic = italic.Value; changed.Add("italic"); }

                // Absent or unparseable colours leave the current colour unchanged rather than
                // failing the call.
                if (TryParseOleColor((string)args["fontColor"], out int fontColor))
                { range.Font.Color = fontColor; changed.Add("font colour"); }
                if (TryParseOleColor((string)args["fill"], out int fill))
                { range.Interior.Color = fill; changed.Add("fill colour"); }

                string numfmt = (string)args["numberFormat"];
                // An empty numberFormat string is treated the same as an absent one.
                if (!string.IsNullOrEmpty(numfmt)) { range.NumberFormat = numfmt; changed.Add("number format"); }

                // Trimmed and lower-cased so "Center" and " left " are accepted. "general"
                // resets the alignment to Excel's default.
                string align = ((string)args["alignment"])?.Trim().ToLowerInvariant();
                // An unrecognised value such as 'justify' is skipped without error.
                if (TryParseAlign(align, out ExcelInterop.XlHAlign ha))
                { range.HorizontalAlignment = ha; changed.Add("alignment"); }

                double? size = AsDouble(args, "fontSize");
                if (size.HasValue) { range.Font.Size = size.Value; changed.Add("font size"); }

                bool? wrap = AsBool(args, "wrapText");
                if (wrap.HasValue) { range.WrapText = wrap.Value; changed.Add("wrapText"); }

                string borders = ((string)args["borders"])?.Trim().ToLowerInvariant();
                // Borders are only ever applied, never removed; a null or unknown mode makes
                // ApplyBorders return false and changes nothing.
                if (ApplyBorders(range, borders)) changed.Add("borders");

                bool? autofit = AsBool(args, "autofitColumn");
                // Only true triggers AutoFit, and false and absent both do nothing. AutoFit runs
                // on the entire columns of the range, so every cell in those columns affects the
                // width.
                if (autofit == true) { range.EntireColumn.AutoFit(); changed.Add("autofitColumn"); }

                // A call that changes nothing still returns a successful result, naming the range.
                if (changed.Count == 0) return ToolResult.Ok("Nothing to change on " + RangeAddress(range) + ".");
                return ToolResult.Ok("Formatted " + RangeAddress(range) + " (" + string.Join(", ", changed) + ")");
            });
        }

        // Parses '1F4E79' (or '#1F4E79') as an OLE/Win32 BGR colour int.
        public static bool TryParseOleColor(string value, out int ole)
        {
            // ole stays 0 on every false return.
            ole = 0;
            if (string.IsNullOrWhiteSpace(value)) return false;
            string h = value.Trim();
            if (h.StartsWith("#")) h = h.Substring(1);
            // After trimming and an optional leading #, exactly six hex digits are required, so
            // shorthand such as 'F00' is rejected.
            if (h.Length != 6) return false;
            if (!int.TryParse(h.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int r)) return false;
            if (!int.TryParse(h.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int g)) return false;
            if (!int.TryParse(h.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int b)) return false;
            // Red goes in the low byte and blue in the high byte. 'FF0000' gives r=255, so
            // ole=255, while '0000FF' gives 255<<16 = 16711680.
            ole = r + (g << 8) + (b << 16);
            return true;
        }

        /// <summary>
        /// Null or unknown strings return false, with ha set to general, and the caller ignores
        /// that value.
        /// </summary>
        static bool TryParseAlign(string s, out ExcelInterop.XlHAlign ha)
        {
            switch (s)
            {
                case "left": ha = ExcelInterop.XlHAlign.xlHAlignLeft; return true;
                case "center": ha = ExcelInterop.XlHAlign.xlHAlignCenter; return true;
                case "right": ha = ExcelInterop.XlHAlign.xlHAlignRight; return true;
                case "general": ha = ExcelInterop.XlHAlign.xlHAlignGeneral; return true;
                default: ha = ExcelInterop.XlHAlign.xlHAlignGeneral; return false;
            }
        }

        /// <summary>
        /// "all" styles the range's whole Borders collection, inside lines between cells included,
        /// as thin continuous lines. "outline" styles only the four outer edges, and any other
        /// mode, including null, changes nothing.
        /// </summary>
        static bool ApplyBorders(ExcelInterop.Range range, string mode)
        {
            if (mode == "all")
            {
                range.Borders.LineStyle = ExcelInterop.XlLineStyle.xlContinuous;
                range.Borders.Weight = ExcelInterop.XlBorderWeight.xlThin;
                return true;
            }
            if (mode == "outline")
            {
                var edges = new[]
                {
                    ExcelInterop.XlBordersIndex.xlEdgeLeft, ExcelInterop.XlBordersIndex.xlEdgeTop,
                    ExcelInterop.XlBordersIndex.xlEdgeBottom, ExcelInterop.XlBordersIndex.xlEdgeRight
                };
                foreach (var e in edges)
                {
                    var b = range.Borders[e];
                    b.LineStyle = ExcelInterop.XlLineStyle.xlContinuous;
                    b.Weight = ExcelInterop.XlBorderWeight.xlThin;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Resolves 'Sheet!Target' the same way as in ExploreTools. With no sheet part it uses the
        /// active worksheet, and it throws on an unknown sheet, which RunOnMain reports as a failed
        /// result.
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

        static ExcelInterop.Worksheet FindSheet(ExcelInterop.Application app, string name)
        {
            var wb = app.ActiveWorkbook;
            if (wb == null) return null;
            foreach (ExcelInterop.Worksheet ws in wb.Worksheets)
                if (string.Equals(ws.Name, name, StringComparison.OrdinalIgnoreCase)) return ws;
            return null;
        }

        static string RangeAddress(ExcelInterop.Range r)
        {
            try { return r.Worksheet.Name + "!" + r.get_Address(false, false, ExcelInterop.XlReferenceStyle.xlA1, Type.Missing, Type.Missing); }
            catch { return (string)r.get_Address(); }
        }

        /// <summary>
        /// Accepts JSON booleans, and strings that bool.TryParse understands such as "True".
        /// Anything else, like 1 or "yes", yields null, so the property is skipped.
        /// </summary>
        static bool? AsBool(JObject o, string k)
        {
            var v = o[k];
            if (v == null || v.Type == JTokenType.Null) return null;
            if (v.Type == JTokenType.Boolean) return (bool)v;
            return bool.TryParse(v.ToString(), out bool b) ? b : (bool?)null;
        }
        /// <summary>
        /// JSON numbers are used directly; strings are parsed with the invariant culture, so "12.5"
        /// becomes 12.5, and anything unparseable yields null.
        /// </summary>
        static double? AsDouble(JObject o, string k)
        {
            var v = o[k];
            if (v == null || v.Type == JTokenType.Null) return null;
            if (v.Type == JTokenType.Float || v.Type == JTokenType.Integer) return (double)v;
            return double.TryParse(v.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out double d) ? d : (double?)null;
        }

        // Marshal an interop call onto the Excel main thread, returning a Task.
        static Task<ToolResult> RunOnMain(Func<ToolResult> fn)
        {
            // Exceptions from fn are caught and stored as a Fail result, so the returned task
            // completes normally and never faults.
            var tcs = new TaskCompletionSource<ToolResult>();
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                try { tcs.SetResult(fn()); }
                catch (Exception e) { tcs.SetResult(ToolResult.Fail("Excel error: " + e.Message)); }
            });
            return tcs.Task;
        }
    }
}
