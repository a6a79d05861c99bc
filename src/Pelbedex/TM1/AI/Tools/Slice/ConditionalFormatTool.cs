/*
 * Applies a parsed list of cell-value conditional formats to an Excel range chosen from the
 * selection, the active form's data body, or a located query form's data range. Registration
 * exposes the tool to the executor, whose calls run RunAsync with the call's arguments. Arguments
 * are parsed before any Excel work, so a bad rule list fails without touching the workbook. Target
 * lookup and painting then run in one macro-thread callback that turns events and screen updating
 * off and restores them afterwards. The result message reports the rule count, whether a fallback
 * format was used, and the address that was painted.
 */
using System;
using ExcelDna.Integration;
using Newtonsoft.Json.Linq;
using Pelbedex.TM1.AI.Tools.MdxForm;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    using Excel = Microsoft.Office.Interop.Excel;
    /// <summary>
    /// Active-form slice tool "apply_conditional_format". It paints Excel cell-value FormatConditions
    /// onto the active form's data body, onto the selection, or onto a located MDX form's data range.
    /// The rule list and the optional default format are parsed by ConditionalFormat.
    /// </summary>
    public static class ConditionalFormatTool
    {
        public static void Register(SliceToolExecutor exec)
        {
            // The JSON schema text is parsed once per registration; malformed schema text throws
            // here, not on a call.
            var schema = JObject.Parse(Properties.Resources.tool_conditional_format_json);
            exec.RegisterTool(
                new ToolDefinition
                {
                    Name = "apply_conditional_format",
                    Description = Properties.Resources.tool_conditional_format_description,
                    Parameters = schema,
                    RequiresConfirmation = true,
                    Category = "Formatting",
                    HumanLabel = "Apply conditional formatting"
                },
                call => RunAsync(call.Arguments));
        }

        private static System.Threading.Tasks.Task<ToolResult> RunAsync(JObject args)
        {
            // Parse/validate off-thread; the Excel write is marshalled onto the macro thread.
            ConditionalFormat.CfPlan spec;
            // CfParseException carries a message that is returned as is, while any other parse
            // error gets the tool prefix.
            try { spec = ConditionalFormat.Parse(args); }
            catch (ConditionalFormat.CfParseException pex) { return System.Threading.Tasks.Task.FromResult(ToolResult.Fail(pex.Message)); }
            catch (Exception ex) { return System.Threading.Tasks.Task.FromResult(ToolResult.Fail("Conditional format: " + ex.Message)); }

            // A missing range argument means "region"; the value is trimmed and lower-cased, so "
            // Selection " becomes "selection", and any value other than "viewport" or "selection"
            // behaves as region.
            string scope = ((string)args[ToolArgNames.RangeArg] ?? "region").Trim().ToLowerInvariant();
            return AfColumnHelper.OnMacro(() =>
            {
                var app = (Excel.Application)ExcelDnaUtil.Application;
                Excel.Range target;
                try { target = ResolveTarget(app, scope); }
                catch (Exception ex) { return ToolResult.Fail("Conditional format: " + ex.Message); }
                // A null target means ResolveTarget found neither a usable selection nor a form
                // range.
                if (target == null) return ToolResult.Fail("There's no active form data range or selection to format.");

                // Both default to true so that, if reading a setting throws, the finally block
                // switches it back on rather than leaving it off.
                bool prevEv = true, prevSu = true;
                try
                {
                    prevEv = app.EnableEvents;
                }
                catch
                {
                }
                try
                {
                    prevSu = app.ScreenUpdating;
                }
                catch
                {
                }
                try
                {
                    try { app.EnableEvents = false; } catch { }
                    try { app.ScreenUpdating = false; } catch { }
                    // Events stay off while painting so no sheet event handlers run for each
                    // change made to the range.
                    ApplyConditionalFormats(target, spec);
                }
                catch (Exception ex)
                {
                    return ToolResult.Fail("Conditional format: " + ex.Message);
                }
                finally
                {
                    try { app.ScreenUpdating = prevSu; } catch { }
                    try { app.EnableEvents = prevEv; } catch { }
                }

                string addr;
                // Reports a relative A1 address such as "C5:H20"; if the range can't give its
                // address, a generic phrase is used instead.
                try { addr = (string)target.get_Address(false, false, Excel.XlReferenceStyle.xlA1, false, Type.Missing); }
                catch { addr = "the selection"; }
                return ToolResult.Ok("Conditional formatting applied: " + spec.Rules.Count
                    + " rule(s)" + (spec.Else != null ? " (with an others-state fallback)" : "") + " on " + addr + "." + MdxFormLocator.LostOnRebuildNote(target));
            });
        }

        // ---------------------------------------------------------------- target resolution

        private static Excel.Range ResolveTarget(Excel.Application app, string scope)
        {
            if (scope != "viewport")
            {
                var sel = app.Selection as Excel.Range;
                // A selection of two or more cells takes precedence in both region and selection
                // scope, while "viewport" skips the selection entirely.
                if (sel != null && sel.Cells != null && sel.Cells.Count > 1)
                    return sel;                                  // a usable selection always wins
                // In selection scope a single cell is accepted, and no range selection yields
                // null; in region scope a single selected cell falls through to the form lookup.
                if (scope == "selection")
                    return (sel != null && sel.Cells != null && sel.Cells.Count >= 1) ? sel : null;
            }
            // The active form's data body is tried first, and the located query form only when
            // that yields null.
            return ViewportDataBody(app) ?? ClaimRange(app);     // region default (or viewport override)
        }

        private static Excel.Range ClaimRange(Excel.Application app)
        {
            try
            {
                var ws = app.ActiveSheet as Excel.Worksheet;
                if (ws == null) return null;
                string active;
                // Pick chooses among the forms found on the sheet using the active cell; the out
                // name is not used here.
                var loc = MdxFormLocator.Pick(MdxFormLocator.Find(ws), app.ActiveCell, out active);
                if (loc == null || string.IsNullOrEmpty(loc.DataAddress)) return null;
                // Any failure during lookup yields null, so the caller reports that nothing could
                // be formatted.
                return ws.Range[(object)loc.DataAddress];
            }
            catch { return null; }
        }

        private static Excel.Range ViewportDataBody(Excel.Application app)
        {
            // The selection context is prepared before asking for the active form.
            AddIn.PrepareSelectionContext();
            var af = AddIn.GetActiveForm();
            if (af == null) return null;
            try
            {
                // Take the data rows and width from the column-axis snapshot; otherwise fall back
                // to the form's data range.
                var snap = AfColumnHelper.SnapshotColumnAxis(af);
                if (snap != null && snap.Ok && !string.IsNullOrEmpty(snap.SheetName)
                    && snap.DataRowCount > 0 && snap.DataLastCol >= snap.DataFirstCol)
                {
                    var ws = FindWorksheet(app, snap.SheetName);
                    if (ws != null)
                    {
                        Excel.Range first = (Excel.Range)ws.Cells[snap.DataFirstRow, snap.DataFirstCol];
                        // The last row is the first data row plus the row count minus one, so
                        // DataFirstRow 10 with DataRowCount 5 spans rows 10 to 14 across
                        // DataFirstCol to DataLastCol.
                        Excel.Range last = (Excel.Range)ws.Cells[snap.DataFirstRow + snap.DataRowCount - 1, snap.DataLastCol];
                        return ws.Range[first, last];
                    }
                }
            }
            catch
            {
            }
            // Reached when the snapshot is unusable, its sheet isn't found, or building the range
            // threw.
            try { return af.TM1RptDataRange; }
            catch { return null; }
        }

        private static Excel.Worksheet FindWorksheet(Excel.Application app, string name)
        {
            try
            {
                // Only the active workbook is searched, and sheet names are compared
                // case-insensitively.
                foreach (Excel.Worksheet ws in app.ActiveWorkbook.Worksheets)
                    if (string.Equals(ws.Name, name, StringComparison.OrdinalIgnoreCase)) return ws;
            }
            catch { }
            return null;
        }

        // ---------------------------------------------------------------- emit (main thread)
        // Clears the existing conditions, applies the optional default format directly to the range,
        // then adds one cell-value condition per rule in order.

        internal static void ApplyConditionalFormats(Excel.Range range, ConditionalFormat.CfPlan spec)
        {
            // Removing the range's existing conditions first keeps a repeated run from stacking
            // rules on top of old ones.
            try { range.FormatConditions.Delete(); } catch { }
            // The fallback format is written as ordinary cell formatting, which shows wherever no
            // conditional rule matches, since a matching condition's format is drawn over it.
            if (spec.Else != null)
            {
                var f = spec.Else;
                if (f.FillColor.HasValue) range.Interior.Color = f.FillColor.Value;
                if (f.FontColor.HasValue) range.Font.Color = f.FontColor.Value;
                if (f.Bold.HasValue) range.Font.Bold = f.Bold.Value;
                if (f.Italic.HasValue) range.Font.Italic = f.Italic.Value;
            }
            foreach (ConditionalFormat.CfRule r in spec.Rules)
            {
                // When a rule has a second value, the two-operand overload is used; otherwise only
                // Value1 is passed, and the rule's operator code is cast straight to Excel's
                // operator enumeration.
                Excel.FormatCondition fc = r.Value2 != null ? (Excel.FormatCondition)range.FormatConditions.Add(Excel.XlFormatConditionType.xlCellValue, (Excel.XlFormatConditionOperator)r.Operator, r.Value1, r.Value2) : (Excel.FormatCondition)range.FormatConditions.Add(Excel.XlFormatConditionType.xlCellValue, (Excel.XlFormatConditionOperator)r.Operator, r.Value1);
                var f = r.Format;
                // Only the properties the rule sets are written, so unset ones keep Excel's
                // defaults for the condition.
                if (f.FillColor.HasValue) fc.Interior.Color = f.FillColor.Value;
                if (f.FontColor.HasValue) fc.Font.Color = f.FontColor.Value;
                if (f.Bold.HasValue) fc.Font.Bold = f.Bold.Value;
                if (f.Italic.HasValue) fc.Font.Italic = f.Italic.Value;
            }
        }
    }
}
