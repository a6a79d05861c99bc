/*
 * Registers one confirmation-gated tool that adds cell-value conditional formats to an Excel
 * range. It checks the range and rules arguments on the calling thread. It then queues the Excel
 * work, which resolves the address against the active workbook and can first delete the range's
 * existing conditions. It adds one format condition per usable rule and skips malformed rules
 * silently. The tool fails only when the inputs are missing, Excel throws, or no rule could be
 * added.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using ExcelDna.Integration;
using Newtonsoft.Json.Linq;

namespace Pelbedex.TM1.AI.Tools.Excel
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>Worksheet tool for adding Excel Conditional Formatting (cell-value
    /// rules — color cells yellow when below a threshold, etc.) to a range on a
    /// user-worksheet.</summary>
    public static class ConditionalFormatTools
    {
        public static void Register(ExcelToolExecutor exec)
        {
            exec.RegisterTool(new ToolDefinition
            {
                Name = Loc.ToolConditionalFormatName,
                Description = Loc.ToolConditionalFormatDescription,
                Parameters = Newtonsoft.Json.Linq.JObject.Parse(Loc.ToolConditionalFormatParams),
                RequiresConfirmation = true,
                Category = Loc.CatWriteFormat,
                HumanLabel = Loc.ToolConditionalFormatLabel
            }, call => AddConditionalFormatAsync(call.Arguments));
        }

        private static Task<ToolResult> AddConditionalFormatAsync(JObject args)
        {
            // A missing key yields a null token, and casting it gives a null string. A non-array
            // rules value fails the `as` cast and is treated as missing.
            string range = (string)args[Loc.AgentToolParamRange];
            JArray rules = args[Loc.ToolParamRules] as JArray;

            // These checks return an already-completed failed task, so missing input never queues
            // work on Excel.
            if (string.IsNullOrEmpty(range))
                return Task.FromResult(ToolResult.Fail(Loc.ToolErrorMissingRange));
            if (rules == null || rules.Count == 0)
                return Task.FromResult(ToolResult.Fail(Loc.ToolErrorMissingRules));

            // Replacement is the default. Only an explicit false, or the string "false", keeps the
            // existing conditions. A missing or unparseable value counts as true.
            bool replace = ReadBool(args, Loc.ToolParamReplace) ?? true;

            return OnExcelThreadAsync(() =>
            {
                var app = ExcelToolExecutor.App;
                var rng = ResolveRange(app, range);
                // Deletion happens before any rule is checked, so if every rule is later skipped,
                // the range ends with no conditions and the tool reports failure.
                if (replace)
                    rng.FormatConditions.Delete();

                int added = 0;
                foreach (var raw in rules)
                {
                    var rule = raw as JObject;
                    if (rule == null) continue;
                    // The operator is trimmed and lower-cased before ordinal comparison in
                    // TryMapOperator, so " LESS " and "less" are treated alike. An operator
                    // constant containing upper-case letters could never match.
                    string op = ((string)rule[Loc.ToolParamOperator])?.Trim().ToLowerInvariant();
                    double? val = ReadDouble(rule, Loc.ToolParamValue);
                    if (op == null || val == null) continue;
                    // Rules with a missing operator, a missing or non-numeric value, or an
                    // unrecognised operator are skipped without error and are not counted.
                    if (!TryMapOperator(op, out var xlOp, out bool isBetween)) continue;

                    // Invariant formatting keeps '.' as the decimal separator, so 0.5 becomes
                    // "0.5" even under a comma-decimal locale.
                    string val1Str = val.Value.ToString(CultureInfo.InvariantCulture);
                    Excel.FormatCondition fc;
                    if (isBetween)
                    {
                        var val2 = ReadDouble(rule, Loc.ToolParamValue2);
                        // A between rule without a usable second value is skipped, even though its
                        // operator was valid.
                        if (val2 == null) continue;
                        fc = (Excel.FormatCondition)rng.FormatConditions.Add(
                            Type: Excel.XlFormatConditionType.xlCellValue,
                            Operator: xlOp,
                            Formula1: val1Str,
                            Formula2: val2.Value.ToString(CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        fc = (Excel.FormatCondition)rng.FormatConditions.Add(
                            Excel.XlFormatConditionType.xlCellValue,
                            xlOp,
                            val1Str);
                    }

                    // An absent or unparseable colour leaves that attribute at its default, and
                    // the rule still counts as added. Bold is applied only for an explicit true.
                    if (FormatTools.TryParseOleColor((string)rule[Loc.ToolParamBackgroundColour], out int bgOle))
                        fc.Interior.Color = bgOle;
                    if (FormatTools.TryParseOleColor((string)rule[Loc.ToolParamFontColour], out int fontOle))
                        fc.Font.Color = fontOle;
                    if (ReadBool(rule, Loc.ToolParamFontBold) == true)
                        fc.Font.Bold = true;

                    added++;
                }

                // This is reached when every rule was skipped. For example, rules
                // [{operator:"between", value:1}] produce zero additions.
                if (added == 0) return ToolResult.Fail(Loc.ToolErrorConditionalFormatNoRules);
                return ToolResult.Ok(Loc.ToolConditionalFormatSuccessPrefix + added + Loc.ToolConditionalFormatSuccessMid + DescribeRange(rng));
            });
        }

        /// <summary>Maps the agent's plain-English operator strings to Excel's operator enum.
        /// "between" needs a second formula; we surface that via the returned bool so the
        /// caller can adjust the Add() call accordingly.</summary>
        private static bool TryMapOperator(string op, out Excel.XlFormatConditionOperator xlOp, out bool isBetween)
        {
            // Out parameters must be assigned on every path, so an unknown operator still sets
            // xlEqual. The false return tells the caller to skip the rule.
            isBetween = false;
            if (op == Loc.ToolParamOpLessThan) { xlOp = Excel.XlFormatConditionOperator.xlLess; return true; }
            if (op == Loc.ToolParamOpLessThanOrEqual) { xlOp = Excel.XlFormatConditionOperator.xlLessEqual; return true; }
            if (op == Loc.ToolParamOpGreaterThan) { xlOp = Excel.XlFormatConditionOperator.xlGreater; return true; }
            if (op == Loc.ToolParamOpGreaterThanOrEqual) { xlOp = Excel.XlFormatConditionOperator.xlGreaterEqual; return true; }
            if (op == Loc.ToolParamOpEqualTo) { xlOp = Excel.XlFormatConditionOperator.xlEqual; return true; }
            if (op == Loc.ToolParamOpNotEqualTo) { xlOp = Excel.XlFormatConditionOperator.xlNotEqual; return true; }
            if (op == Loc.ToolParamOpBetween) { xlOp = Excel.XlFormatConditionOperator.xlBetween; isBetween = true; return true; }
            xlOp = Excel.XlFormatConditionOperator.xlEqual;
            return false;
        }

        /// <summary>Resolve a worksheet!A1:B2-style address against the live host.
        /// No-prefix → ActiveSheet. Sheet-prefixed → must match an existing live sheet
        /// (no sheet is created).</summary>
        private static Excel.Range ResolveRange(Excel.Application app, string address)
        {
            WriteTools.SplitSheetAndLocal(address, out var sheetName, out var local);
            Excel.Worksheet ws;
            // A null sheet name from SplitSheetAndLocal means the address had no sheet prefix, so
            // the active sheet is used.
            if (sheetName == null)
            {
                ws = app.ActiveSheet as Excel.Worksheet;
                if (ws == null) throw new Exception(Loc.ToolErrorActiveSheetNotWorksheet);
            }
            else
            {
                ws = FindWorksheetByName(app, sheetName);
                if (ws == null)
                    throw new Exception(Loc.ToolErrorSheetNotFoundPrefix + sheetName + Loc.ToolWriteSheetNotFoundSuffix);
            }
            // An invalid local address makes the Range lookup throw, and OnExcelThreadAsync turns
            // that into a failure result.
            return ws.Range[local];
        }

        /// <summary>
        /// Searches only the active workbook, case-insensitively, and returns the first match. It
        /// returns null when there is no active workbook or no match, which ResolveRange reports as
        /// sheet-not-found.
        /// </summary>
        private static Excel.Worksheet FindWorksheetByName(Excel.Application app, string name)
        {
            var wb = app.ActiveWorkbook;
            if (wb == null) return null;
            foreach (Excel.Worksheet sheet in wb.Worksheets)
            {
                if (string.Equals(sheet.Name, name, StringComparison.OrdinalIgnoreCase)) return sheet;
            }
            return null;
        }

        private static string DescribeRange(Excel.Range rng)
        {
            // Address[false, false] gives a relative address such as "B2:B10". If the sheet name
            // cannot be read, the default absolute form such as "$B$2:$B$10" is returned instead.
            try { return rng.Worksheet.Name + Loc.ToolWriteSheetSeparator + rng.Address[false, false]; }
            catch { return rng.Address; }
        }

        private static double? ReadDouble(JObject args, string key)
        {
            var tok = args[key];
            if (tok == null || tok.Type == JTokenType.Null) return null;
            // JSON numbers convert directly. Strings are parsed with NumberStyles.Any under the
            // invariant culture, so "1,000.5" gives 1000.5 and "abc" gives null.
            if (tok.Type == JTokenType.Float || tok.Type == JTokenType.Integer) return (double)tok;
            if (!double.TryParse(tok.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var v)) return null;
            return v;
        }

        private static bool? ReadBool(JObject args, string key)
        {
            var tok = args[key];
            if (tok == null || tok.Type == JTokenType.Null) return null;
            if (tok.Type == JTokenType.Boolean) return (bool)tok;
            // Only true or false, in any letter case, parse from text. "yes" or the number 1
            // return null, as an absent value would.
            if (bool.TryParse(tok.ToString(), out var b)) return b;
            return null;
        }

        /// <summary>
        /// Runs the work in an Excel macro context and turns any exception it throws into a failed
        /// result, so the returned task always completes with a value.
        /// </summary>
        private static Task<ToolResult> OnExcelThreadAsync(Func<ToolResult> work)
        {
            var tcs = new TaskCompletionSource<ToolResult>();
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                try { tcs.SetResult(work()); }
                catch (Exception e) { tcs.SetResult(ToolResult.Fail(Loc.ToolErrorPrefix + e.Message)); }
            });
            return tcs.Task;
        }
    }
}
