/*
 * Registers an AI tool that applies Excel conditional formatting to a pasted data form. The
 * handler parses the arguments into a plan. Then, inside the delegate run by
 * AfColumnHelper.OnMacro, it finds the target cells, optionally narrows them to named columns, and
 * applies the plan with events and screen updating switched off. Existing format conditions on the
 * range are replaced, an optional else format is written as direct cell formatting, and each rule
 * becomes one cell-value format condition. Failures come back as failed tool results rather than
 * exceptions.
 */
using System;
using System.Threading.Tasks;
using Pelbedex.TM1.ActiveFormV2;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    public static class ConditionalFormatTool
    {
        /// <summary>
        /// Builds the JSON schema for the arguments and registers the tool as requiring
        /// confirmation; the handler passes only the call's arguments on to Execute.
        /// </summary>
        public static void Register(SliceToolExecutor exec)
        {
            var schema = JObject.Parse(@"{
""type"": ""object"",
""properties"": {
  ""target"": { ""type"": ""string"", ""enum"": [""data"", ""header"", ""column"", ""selection""], ""description"": ""Scope of cells to format. 'data' (default) = the rows x columns data region; 'header' = the column subset header label cells; 'column' = one whole column; 'selection' = the cells currently selected by the user."" },
  ""columns"": { ""type"": ""array"", ""items"": { ""type"": ""string"" }, ""description"": ""Target columns by header caption (e.g. ['Variance %']). When given, the rule only affects those columns' cells even if target is 'data'/'selection' and a multi-column selection is active."" },
  ""rules"": {
    ""type"": ""array"",
    ""description"": ""Conditional rules, evaluated in order. First match wins when multiple rules match. 'equal' is a text/equality match; numbers are compared numerically when the cell value parses as a number."",
    ""items"": {
      ""type"": ""object"",
      ""properties"": {
        ""operator"": { ""type"": ""string"", ""enum"": [""greater_than"", ""greater_or_equal"", ""less_than"", ""less_or_equal"", ""equal"", ""not_equal"", ""between""] },
        ""value"": { ""type"": ""string"", ""description"": ""The comparison value; also the lower bound for 'between'."" },
        ""value2"": { ""type"": ""string"", ""description"": ""Upper bound for 'between' (ignored otherwise)."" },
        ""format"": {
          ""type"": ""object"",
          ""properties"": {
            ""fill_color"": { ""type"": ""string"", ""description"": ""Hex '#RRGGBB'."" },
            ""font_color"": { ""type"": ""string"", ""description"": ""Hex '#RRGGBB'."" },
            ""bold"": { ""type"": ""boolean"" },
            ""italic"": { ""type"": ""boolean"" }
          }
        }
      },
      ""required"": [""operator"", ""value"", ""format""]
    }
  },
  ""else_format"": {
    ""type"": ""object"",
    ""description"": ""Format applied to cells matching NO rule (e.g. reset fill to white). Applied first so the rules layer on top."",
    ""properties"": {
      ""fill_color"": { ""type"": ""string"" },
      ""font_color"": { ""type"": ""string"" },
      ""bold"": { ""type"": ""boolean"" },
      ""italic"": { ""type"": ""boolean"" }
    }
  }
},
""required"": [""rules""]
}");
            exec.Register(new ToolDefinition
            {
                Name = "manage_conditional_formatting",
                Description = "Apply conditional formatting (coloured rules + else fill) to cells of a visible data form. Inline names errors inside slice_form though. Requires confirmation.",
                Parameters = schema,
                RequiresConfirmation = true,
                Category = "slice",
                HumanLabel = "Conditional formatting",
            }, c => Execute(c.Arguments));
        }

        private static Task<ToolResult> Execute(JObject args)
        {
            // Arguments are parsed before any Excel work, so a malformed rule fails without
            // touching the sheet; parse errors keep their own message while other exceptions get a
            // generic prefix.
            ConditionalFormat.CfPlan plan;
            try { plan = ConditionalFormat.Parse(args); }
            catch (ConditionalFormat.CfParseException ex) { return Task.FromResult(ToolResult.Fail(ex.Message)); }
            catch (Exception ex) { return Task.FromResult(ToolResult.Fail("Invalid conditional formatting arguments: " + ex.Message)); }

            // A missing target defaults to data; after trimming and lower-casing, any value other
            // than header or selection takes the same path as data.
            var target = ((string)args["target"] ?? "data").Trim().ToLowerInvariant();
            return AfColumnHelper.OnMacro(() =>
            {
                var app = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;
                Range range;
                try { range = ResolveRange(app, target); }
                catch (Exception ex) { return ToolResult.Fail("Invalid conditional formatting arguments: " + ex.Message); }
                // Null comes back when selection was asked for but nothing is selected, or when
                // neither the snapshot nor the active form's own range gave cells.
                if (range == null) { return ToolResult.Fail("No usable target range found - paste a data form first."); }
                var columns = args["columns"] as JArray;
                // An empty columns array is treated like an absent one and leaves the range
                // unchanged.
                if (columns != null && columns.Count > 0)
                {
                    try { range = FilterColumns(app, range, columns); }
                    catch (Exception ex) { return ToolResult.Fail("Invalid conditional formatting arguments: " + ex.Message); }
                    if (range == null) { return ToolResult.Fail("None of the named columns were found in the target range."); }
                }

                // The current flags are saved so the finally block restores them even when Apply
                // throws; if reading one fails, true is restored.
                var events = true; var screen = true;
                try { events = app.EnableEvents; } catch { }
                try { screen = app.ScreenUpdating; } catch { }
                try
                {
                    // Each setter is guarded on its own, so one failing property stops neither the
                    // other nor the formatting.
                    try { app.EnableEvents = false; } catch { }
                    try { app.ScreenUpdating = false; } catch { }
                    Apply(range, plan);
                }
                catch (Exception ex) { return ToolResult.Fail("Conditional formatting failed: " + ex.Message); }
                finally
                {
                    try { app.ScreenUpdating = screen; } catch { }
                    try { app.EnableEvents = events; } catch { }
                }
                string address;
                // Relative A1 address without dollar signs, such as B5:E20; if it cannot be read,
                // the message says target instead.
                try { address = (string)range.get_Address(false, false, XlReferenceStyle.xlA1, false, Type.Missing); }
                catch { address = "target"; }
                return ToolResult.Ok("Applied " + plan.Rules.Count + " conditional rule(s)"
                                     + (plan.Else != null ? " + else format" : "") + " to " + address + ".");
            });
        }

        /// <summary>Resolves the target to a cell range.</summary>
        private static Range ResolveRange(Microsoft.Office.Interop.Excel.Application app, string target)
        {
            // A multi-cell selection wins unless the header is targeted.
            if (target != "header")
            {
                var sel = app.Selection as Range;
                if (sel != null && sel.Cells != null && sel.Cells.Count > 1) { return sel; }
                // For selection, a single selected cell is accepted too; with nothing usable the
                // result is null rather than a fallback to the form.
                if (target == "selection")
                {
                    return (sel != null && sel.Cells != null && sel.Cells.Count >= 1) ? sel : null;
                }
            }

            // Every other case, including a single-cell selection with target data, uses the
            // active form's block.
            return ResolveFormRange(app, target == "header");
        }

        /// <summary>
        /// Prefers the data block computed from the column snapshot and falls back to the form's
        /// own data range when the snapshot is unusable or throws. For the header, the label row
        /// just above that block is taken instead.
        /// </summary>
        private static Range ResolveFormRange(Microsoft.Office.Interop.Excel.Application app, bool header)
        {
            AddIn.PrepareSelectionContext();
            var active = AddIn.GetActiveForm();
            if (active == null) { return null; }

            try
            {
                var snap = AfColumnHelper.SnapshotColumnAxis(active);
                // The snapshot is used only when it reports success, names a sheet, has at least
                // one data row and a non-empty column span.
                if (snap != null && snap.Ok && !string.IsNullOrEmpty(snap.SheetName) && snap.DataRowCount > 0 && snap.DataLastCol >= snap.DataFirstCol)
                {
                    var ws = FindSheet(app, snap.SheetName);
                    if (ws != null)
                    {
                        // The header range spans the data columns on the snapshot's
                        // MonthHeaderRow.
                        if (header) { return ws.Range[ws.Cells[snap.MonthHeaderRow, snap.DataFirstCol], ws.Cells[snap.MonthHeaderRow, snap.DataLastCol]]; }
                        // Rows run from DataFirstRow for DataRowCount rows, e.g. first row 6 and
                        // count 10 give rows 6 to 15.
                        return ws.Range[ws.Cells[snap.DataFirstRow, snap.DataFirstCol],
                                        ws.Cells[snap.DataFirstRow + snap.DataRowCount - 1, snap.DataLastCol]];
                    }
                }
            }
            catch { }

            // Reached when the snapshot is unusable, its sheet is missing or it throws: the header
            // becomes the row just above the first row of TM1RptDataRange, and any error here
            // yields null.
            try { return header ? ((Range)active.TM1RptDataRange.Rows[1]).Offset[-1, 0] : active.TM1RptDataRange; } catch { return null; }
        }

        /// <summary>Narrows the range to the columns whose header caption, above the range, matches a name.</summary>
        private static Range FilterColumns(Microsoft.Office.Interop.Excel.Application app, Range range, JArray columns)
        {
            // Captions are searched only in the rows above the range, so a range starting in row 1
            // has nowhere to look and yields null.
            if (range.Row <= 1) { return null; }
            var ws = range.Worksheet;
            var lastCol = range.Column + range.Columns.Count - 1;
            var headers = ws.Range[ws.Cells[1, range.Column], ws.Cells[range.Row - 1, lastCol]];
            Range result = null;
            foreach (var c in columns)
            {
                var caption = ((string)c ?? "").Trim();
                if (caption.Length == 0) { continue; }
                // Whole-cell, case-insensitive match on cell values; only the first hit per
                // caption is used, and blank or unmatched captions are skipped.
                var hit = headers.Find(caption, Type.Missing, XlFindLookIn.xlValues, XlLookAt.xlWhole,
                                       XlSearchOrder.xlByRows, XlSearchDirection.xlNext, false, Type.Missing, Type.Missing);
                if (hit == null) { continue; }
                // Intersecting with the hit's whole column keeps that column's part of the range,
                // e.g. for range B5:E20 a caption found in D3 gives D5:D20; hits for several
                // captions are unioned, and null means none matched.
                var cells = app.Intersect(range, (Range)ws.Columns[hit.Column]);
                if (cells == null) { continue; }
                result = result == null ? cells : app.Union(result, cells);
            }
            return result;
        }

        private static Worksheet FindSheet(Microsoft.Office.Interop.Excel.Application app, string sheetName)
        {
            try
            {
                // Only the active workbook is searched; the name match ignores case and any COM
                // error yields null.
                foreach (Worksheet ws in app.ActiveWorkbook.Worksheets)
                {
                    if (string.Equals(ws.Name, sheetName, StringComparison.OrdinalIgnoreCase)) { return ws; }
                }
            }
            catch { }
            return null;
        }

        private static void Apply(Range range, ConditionalFormat.CfPlan plan)
        {
            // Existing format conditions on the range are cleared first, so repeated calls replace
            // rather than stack rules; a failure here is ignored.
            try { range.FormatConditions.Delete(); } catch { }

            // else_format BEFORE rules, so rules layer on top.
            if (plan.Else != null)
            {
                // The else format is direct cell formatting, not a condition, so it stays on cells
                // no rule matches and conditional formats show over it; unset properties keep the
                // current formatting.
                if (plan.Else.FillColor.HasValue) { range.Interior.Color = plan.Else.FillColor.Value; }
                if (plan.Else.FontColor.HasValue) { range.Font.Color = plan.Else.FontColor.Value; }
                if (plan.Else.Bold.HasValue) { range.Font.Bold = plan.Else.Bold.Value; }
                if (plan.Else.Italic.HasValue) { range.Font.Italic = plan.Else.Italic.Value; }
            }

            foreach (var r in plan.Rules)
            {
                FormatCondition fc;
                // A second value selects the two-value overload used for between; otherwise only
                // Value1 is passed. Operator is cast directly to XlFormatConditionOperator, so its
                // numeric value is what Excel receives.
                if (r.Value2 != null)
                {
                    fc = (FormatCondition)range.FormatConditions.Add(
                            XlFormatConditionType.xlCellValue, (XlFormatConditionOperator)r.Operator, r.Value1, r.Value2);
                }
                else
                {
                    fc = (FormatCondition)range.FormatConditions.Add(
                            XlFormatConditionType.xlCellValue, (XlFormatConditionOperator)r.Operator, r.Value1);
                }
                // Only format properties that are set are written to the condition; unset ones
                // leave the cell's own formatting visible when it matches.
                if (r.Format.FillColor.HasValue) { fc.Interior.Color = r.Format.FillColor.Value; }
                if (r.Format.FontColor.HasValue) { fc.Font.Color = r.Format.FontColor.Value; }
                if (r.Format.Bold.HasValue) { fc.Font.Bold = r.Format.Bold.Value; }
                if (r.Format.Italic.HasValue) { fc.Font.Italic = r.Format.Italic.Value; }
            }
        }
    }
}
