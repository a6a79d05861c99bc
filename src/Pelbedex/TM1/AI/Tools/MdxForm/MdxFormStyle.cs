/*
 * Validates a JSON argument object into a style plan and applies it to one built MDX form. When
 * the assistant calls the tool, Run parses the arguments before it touches Excel. It then reads
 * the form under the active cell, applies the plan to that form's block on its format sheet, and
 * checks the form is still rendered before it reports. Each Excel step is passed to
 * AfColumnHelper.OnMacro and awaited. Parse, ParseCell and the JSON helpers turn loose input, such
 * as strings that hold JSON or "true", into typed MdxCellStyle values or throw MdxStyleException.
 * Describe turns the finished plan into the one-line summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;
using Pelbedex.TM1.AI.Tools.Slice;

namespace Pelbedex.TM1.AI.Tools.MdxForm
{
    using Excel = Microsoft.Office.Interop.Excel;
    /// <summary>
    /// FORMAT. Styling for a built MDX form's block (colors, bolds, alignment, borders, number
    /// format) and conditional formatting on its data cells.
    /// </summary>
    public static class MdxFormStyle
    {
        /// <summary>
        /// Last row of the block. Rows 2 to LastRow are the six styled rows, and row LastRow alone
        /// takes the leaf-row style.
        /// </summary>
        private const int LastRow = 7;

        /// <summary>
        /// Only these keys are allowed in a style group object. ParseCell rejects any other key and
        /// lists these in the error.
        /// </summary>
        private static readonly string[] KnownKeys = { "fill", "font_color", "bold", "italic", "font_size", "align", "border", "number_format" };

        /// <summary>
        /// Registers the tool with Run as its handler. RequiresConfirmation is set, so the user
        /// confirms before it runs. The parameter schema comes from StyleSchema.
        /// </summary>
        public static void Register(MdxFormToolExecutor exec)
        {
            // The properties of one style group; Parse reads them under each group key below.
            const string CellSchema = @"{
            ""type"":""object"",
            ""properties"":{
                ""fill"":{""type"":""string"",""description"":""Background: a colour name (dark blue, light green, grey...), #RRGGBB, or 'none'.""},
                ""font_color"":{""type"":""string"",""description"":""A colour name or #RRGGBB.""},
                ""bold"":{""type"":""boolean""},
                ""italic"":{""type"":""boolean""},
                ""font_size"":{""type"":""number""},
                ""align"":{""type"":""string"",""enum"":[""left"",""center"",""right""]},
                ""border"":{""type"":""string"",""enum"":[""all"",""none""],""description"":""all: thin lines around every cell.""},
                ""number_format"":{""type"":""string"",""description"":""Values only (Slice sets the headers' own), US-style code: '#,##0' (thousands separators, no decimals), '#,##0.00', '0.0%'.""}
            }
        }";
            const string StyleSchema = @"{""type"":""object"",""properties"":{""column_headers"":" + CellSchema + @",""row_headers"":" + CellSchema + @",""values"":" + CellSchema + @",""total_rows"":" + CellSchema + @",""leaf_rows"":" + CellSchema
                + @",""highlight"":{""type"":""array"",""items"":{""type"":""object""},""description"":""Conditional rules: operator, value1, value2, format.""},""clear_highlight"":{""type"":""boolean""},""reset"":{""type"":""boolean""}}}";

            exec.RegisterTool(new ToolDefinition
            {
                Name = "tm1_mdxform_style",
                Description =
                    "Styling and a conditional rule on an MDX form's whole data block, magic-wand " +
                    "sequence included (REQUIRES the active add-in instance): Style sets headers / " +
                    "data cells / total rows / leaf rows " +
                    "(fill, font_color, bold, italic, font_size, align, border, number_format); " +
                    "highlight applies VISUAL conditional formatting (the same DSL entries as " +
                    "tm1_slice_conditional_format: > >= < <= = != , between, @filter) to the data cells in real Excel; " +
                    "clear_highlight removes only the conditional rules. " +
                    "REMEMBERED: a Slice built over this form afterwards ADOPTS the styling and the " +
                    "conditional rules, and later REFRESHES (edit a title, set_mdx, new workbench) " +
                    "re-apply them — say so; do not promise something else. No PLACEHOLDER cells = " +
                    "use refresh (or re-run Build MDX form). Tell the user what you applied " +
                    "in one line. Prefer shadowless flat fills. " +
                    "To undo a rule or a cell's settings later, tm1_mdxform_reset (the REFRESH " +
                    "auto-ons RE-COLOUR otherwise) — or reset with style/highlight in the same " +
                    "step. Needs Excel HOST CONTROL; the user confirms once.",
                Parameters = JObject.Parse(StyleSchema),
                RequiresConfirmation = true,
                Category = "MDX Form",
                HumanLabel = "✨ Style the MDX form"
            }, Run);
        }

        private static Excel.Application ExcelApp => (Excel.Application)ExcelDnaUtil.Application;

        /// <summary>
        /// Entry point for the executor; it forwards the call's argument object to the overload
        /// below.
        /// </summary>
        private static async Task<ToolResult> Run(ToolCall call)
        {
            return await Run(call.Arguments);
        }

        /// <summary>
        /// Parsing comes first, so bad arguments fail before Excel is touched. MdxStyleException
        /// messages pass through as they are. Any other exception gets the "Bad arguments:" prefix.
        /// </summary>
        private static async Task<ToolResult> Run(JObject d)
        {
            MdxStylePlan plan;
            try
            {
                plan = Parse(d);
            }
            catch (MdxStyleException ex)
            {
                return ToolResult.Fail(ex.Message);
            }
            catch (Exception ex)
            {
                return ToolResult.Fail("Bad arguments: " + ex.Message);
            }

            // The active cell is read through the macro helper, because the form is chosen by
            // where the caret sits and not by an argument.
            PickResult pick = await AfColumnHelper.OnMacro(() => CapturePick());
            if (pick.Error != null)
            {
                return ToolResult.Fail(pick.Error);
            }
            // The bridge check comes after the pick. This way a pick error such as "No worksheet
            // is open." is reported ahead of the add-in status text.
            if (!AddIn.BridgeGuard.IsValid)
            {
                return ToolResult.Fail(MdxFormTools.BuildStatusText());
            }

            // The form under the caret.
            MdxFormRef form = pick.Ref;
            // Forms with no FormatAddress can't be styled, because Apply needs that address to
            // find the block on the format sheet.
            if (string.IsNullOrEmpty(form.FormatAddress))
            {
                return ToolResult.Fail("Form " + form.Id + " is from an older add-in version — run \"Build MDX form\" again.");
            }

            // Apply returns null on success or an error message to fail with.
            var err = await AfColumnHelper.OnMacro(() => Apply(form, plan));
            if (err != null)
            {
                return ToolResult.Fail(err);
            }

            // Confirm the form is still in place.
            var stillRendered = await AfColumnHelper.OnMacro(() => MdxFormSink.IsRendered(ExcelApp, form.WorkbookName, form.SheetName, form.Id, pick.Address, 0, 0));
            // A successful Apply is still reported as a failure if the form can no longer be found
            // at the picked address.
            if (!stillRendered)
            {
                return ToolResult.Fail(
                    "The colouring did not reach form " + form.Id +
                    " — it is no longer in place (the workbook was closed or restructured after it was built). " +
                    "Call tm1_mdxform_refresh to rebuild it, then style the refreshed form.");
            }

            // Example: plan with values {bold:true} and a row_headers number_format gives "Styled
            // form F (values: bold); number_format ignored on row headers (it styles members, not
            // numbers)".
            var summary = "Styled form " + form.Id + " (" + Describe(plan) + ").";
            if (plan.Notes.Count > 0)
            {
                summary += "; " + string.Join("; ", plan.Notes);
            }
            return ToolResult.Ok(summary);
        }

        /// <summary>The form under the active cell and that cell's address, or the error to fail with.</summary>
        private static PickResult CapturePick()
        {
            // Every exit returns this object. Error is set on failure, and Ref and Address are set
            // when they could be read.
            var pick = new PickResult();
            try
            {
                Excel.Application app = ExcelApp;
                Excel.Worksheet ws = app.ActiveSheet as Excel.Worksheet;
                if (ws == null)
                {
                    pick.Error = "No worksheet is open.";
                    return pick;
                }
                Excel.Range cell = app.ActiveCell;
                // MdxFormLocator.Pick reports a problem through the out parameter. Its message
                // becomes pick.Error, and Run fails on any non-null Error.
                pick.Ref = MdxFormLocator.Pick(MdxFormLocator.Find(ws), cell, out string e);
                pick.Error = e;
                if (cell != null)
                {
                    // Address is taken even when Pick reported an error. It is relative A1 style,
                    // e.g. "C5", and Run later passes it to the rendered check.
                    pick.Address = cell.get_Address(false, false, XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
                }
            }
            catch (Exception ex)
            {
                // COM failures while reading the sheet or cell become a pick error instead of an
                // exception on the macro thread.
                pick.Error = "Reading the active cell failed: " + ex.Message;
            }
            return pick;
        }

        /// <summary>The form under the active cell, that cell's address, or the error to fail with.</summary>
        private sealed class PickResult
        {
            /// <summary>
            /// Null when no form covers the active cell.
            /// </summary>
            public MdxFormRef Ref;
            public string Address;
            public string Error;
        }

        /// <summary>Applies a parsed plan to one built block on Excel's main thread.</summary>
        private static string Apply(MdxFormRef form, MdxStylePlan plan)
        {
            // Formatting goes to the block on the format sheet (FormatSheetName and
            // FormatAddress). The visible sheet ws is only used for the guard against active
            // forms.
            Excel.Application app = ExcelApp;
            Excel.Workbook wb = MdxFormSink.Workbook(app, form.WorkbookName);
            Excel.Worksheet ws;
            Excel.Worksheet fs;
            try
            {
                // Indexing Worksheets by a name that no longer exists throws, which is turned into
                // the "no longer exists" message.
                ws = (Excel.Worksheet)wb.Worksheets[form.SheetName];
                fs = (Excel.Worksheet)wb.Worksheets[form.FormatSheetName];
            }
            catch
            {
                return "Form " + form.Id + " no longer exists (the workbook changed) — run \"Build MDX form\" again.";
            }
            // Refuses the apply when any form on the sheet has a Slice over it, so styling never
            // spills onto that Slice.
            if (MdxFormLocator.SheetHasActiveForms(ws))
            {
                return "Another form on this sheet has a Slice over it — a full formatting apply here " +
                       "would also colour the Slice (its blue bands win). Edit that form's colours narrowly instead.";
            }
            Excel.Range block = fs.Range[form.FormatAddress];
            MdxFormLocator.Invalidate();
            // Events and screen updating are saved and switched off for the apply. The finally
            // block restores them even when formatting throws.
            bool prevEv = app.EnableEvents;
            bool prevSu = app.ScreenUpdating;
            app.EnableEvents = false;
            app.ScreenUpdating = false;
            try
            {
                Apply(block, plan);
            }
            catch (Exception ex)
            {
                // On failure the method returns here, after the finally block, so Rebuild runs
                // only after a successful apply.
                return "Formatting form " + form.Id + " failed: " + ex.Message;
            }
            finally
            {
                app.EnableEvents = prevEv;
                app.ScreenUpdating = prevSu;
            }

            MdxFormSink.Rebuild(app, form.WorkbookName, form.SheetName);
            return null;
        }

        #region DSL

        /// <summary>Applies a plan's cell styling to a built block: the column headers in (1,2),
        /// then rows 2 to 7 with the row header in column 1 and the value in column 2; the last
        /// row takes the leaf-row style, the others the total-row style. Highlight rules land on
        /// the six value cells.</summary>
        public static void Apply(Excel.Range block, MdxStylePlan plan)
        {
            // Reset removes the block's conditional formats and cell formats, then rewrites the
            // colour legend. Everything below then styles a clean block.
            if (plan.Reset)
            {
                block.FormatConditions.Delete();
                block.ClearFormats();
                MdxFormBuilder.WriteColorLegend(block);
            }

            // Column headers are the single cell (1,2). number_format never reaches them.
            Excel.Range colHdr = block.Cells[1, 2];
            Apply(colHdr, plan.ColumnHeaders, noNumberFormat: true);
            for (int r = 2; r <= LastRow; r++)
            {
                Excel.Range rowHdr = block.Cells[r, 1];
                Excel.Range val = block.Cells[r, 2];
                // The values style goes on first, then the total or leaf style on the same cells.
                // Where both set a property, the row style wins. Example: values fill red and
                // total_rows fill grey gives grey on rows 2 to 6.
                Apply(rowHdr, plan.RowHeaders, noNumberFormat: true);
                Apply(val, plan.Values, noNumberFormat: false);
                // Example: r runs 2..7, so rows 2 to 6 take TotalRows and row 7 takes LeafRows.
                MdxCellStyle stack = r == LastRow ? plan.LeafRows : plan.TotalRows;
                // Row headers take the row style with noNumberFormat set, so a total_rows or
                // leaf_rows number_format lands only on the value cell.
                Apply(rowHdr, stack, noNumberFormat: true);
                Apply(val, stack, noNumberFormat: false);
            }

            // Conditional formats live on the data cells.
            Excel.Range data = block.Cells[2, 2].Resize[LastRow - 1, 1];
            // When a highlight is present it is applied and the clear branch is skipped, even if
            // clear_highlight was also passed.
            if (plan.Highlight != null)
            {
                ConditionalFormatTool.ApplyConditionalFormats(data, plan.Highlight);
            }
            else if (plan.ClearHighlight)
            {
                data.FormatConditions.Delete();
            }
        }

        /// <summary>
        /// Only properties the style sets are written, so cell formatting it leaves unset stays as
        /// it was. A null style does nothing.
        /// </summary>
        private static void Apply(Excel.Range c, MdxCellStyle s, bool noNumberFormat)
        {
            if (s == null)
            {
                return;
            }
            // NoFill takes precedence over Fill; ParseCell never sets both.
            if (s.NoFill)
            {
                c.Interior.ColorIndex = XlColorIndex.xlColorIndexNone;
            }
            else if (s.Fill.HasValue)
            {
                c.Interior.Color = s.Fill.Value;
            }

            if (s.FontColor.HasValue)
            {
                c.Font.Color = s.FontColor.Value;
            }
            if (s.Bold.HasValue)
            {
                c.Font.Bold = s.Bold.Value;
            }
            if (s.Italic.HasValue)
            {
                c.Font.Italic = s.Italic.Value;
            }
            if (s.FontSize.HasValue)
            {
                c.Font.Size = s.FontSize.Value;
            }

            if (s.Align == "left")
            {
                c.HorizontalAlignment = XlHAlign.xlHAlignLeft;
            }
            else if (s.Align == "center")
            {
                c.HorizontalAlignment = XlHAlign.xlHAlignCenter;
            }
            else if (s.Align == "right")
            {
                c.HorizontalAlignment = XlHAlign.xlHAlignRight;
            }

            // Border "all" draws thin continuous lines on the four outer edges, and "none" removes
            // them. A null Border leaves the existing edges alone.
            if (s.Border != null)
            {
                foreach (XlBordersIndex edge in new[] { XlBordersIndex.xlEdgeLeft, XlBordersIndex.xlEdgeTop, XlBordersIndex.xlEdgeBottom, XlBordersIndex.xlEdgeRight })
                {
                    Excel.Border b = c.Borders[edge];
                    if (s.Border == "all")
                    {
                        b.LineStyle = XlLineStyle.xlContinuous;
                        b.Weight = XlBorderWeight.xlThin;
                    }
                    else
                    {
                        b.LineStyle = XlLineStyle.xlLineStyleNone;
                    }
                }
            }

            // Values only.
            if (!noNumberFormat && s.NumberFormat != null)
            {
                c.NumberFormat = s.NumberFormat;
            }
        }

        /// <summary>
        /// Builds the plan from five optional style groups, an optional highlight rule array and
        /// the reset and clear_highlight flags. Any invalid group throws MdxStyleException with the
        /// offending path.
        /// </summary>
        public static MdxStylePlan Parse(JObject args)
        {
            if (args == null)
            {
                throw new MdxStyleException("No arguments — pass what to style.");
            }
            var plan = new MdxStylePlan
            {
                Reset = Flag(args["reset"], "reset") ?? false,
                ClearHighlight = Flag(args["clear_highlight"], "clear_highlight") ?? false
            };

            // Each group is optional. Headers are parsed with noNumberFormat, so a number_format
            // there becomes a note and is not an error.
            plan.ColumnHeaders = ParseCell(args["column_headers"], "column_headers", noNumberFormat: true, notes: plan.Notes);
            plan.RowHeaders = ParseCell(args["row_headers"], "row_headers", noNumberFormat: true, notes: plan.Notes);
            plan.Values = ParseCell(args["values"], "values", noNumberFormat: false, notes: plan.Notes);
            plan.TotalRows = ParseCell(args["total_rows"], "total_rows", noNumberFormat: false, notes: plan.Notes);
            plan.LeafRows = ParseCell(args["leaf_rows"], "leaf_rows", noNumberFormat: false, notes: plan.Notes);

            // The highlight may arrive as an array or as a string holding one. An empty array, or
            // one that does not parse, leaves Highlight null.
            if (Element(args["highlight"]) is JArray hl && hl.Count > 0)
            {
                try
                {
                    // The rule array is wrapped as {"rules": [...]} so ConditionalFormat.Parse
                    // reads it in its usual shape. Its errors are re-raised under a "highlight:"
                    // prefix.
                    plan.Highlight = ConditionalFormat.Parse(new JObject { ["rules"] = hl });
                }
                catch (Exception ex)
                {
                    throw new MdxStyleException("highlight: " + Clean(ex.Message));
                }
            }

            // A plan with no groups, no highlight and no flags is rejected, so a call always
            // changes something. Reset on its own is enough to pass.
            if (!plan.Reset && !plan.ClearHighlight && plan.Highlight == null &&
                plan.ColumnHeaders == null && plan.RowHeaders == null && plan.Values == null &&
                plan.TotalRows == null && plan.LeafRows == null)
            {
                throw new MdxStyleException("Nothing to do — pass at least one of: column_headers, row_headers, values, total_rows, leaf_rows, highlight, clear_highlight.");
            }
            return plan;
        }

        /// <summary>
        /// Joins one phrase per part of the plan with ", ". Example: Reset plus a leaf_rows
        /// italic:false gives "rebased on the uniform layout, leaf rows: upright".
        /// </summary>
        public static string Describe(MdxStylePlan plan)
        {
            var bits = new List<string>();
            if (plan.Reset)
            {
                bits.Add("rebased on the uniform layout");
            }
            AppendCell(bits, "column headers", plan.ColumnHeaders);
            AppendCell(bits, "row headers", plan.RowHeaders);
            AppendCell(bits, "values", plan.Values);
            AppendCell(bits, "total rows", plan.TotalRows);
            AppendCell(bits, "leaf rows", plan.LeafRows);
            if (plan.Highlight != null)
            {
                bits.Add(plan.Highlight.Rules.Count + " highlight rule(s)");
            }
            else if (plan.ClearHighlight)
            {
                bits.Add("highlight cleared");
            }
            return string.Join(", ", bits);
        }

        /// <summary>
        /// Adds "label: part, part" for a non-null style. Each phrase says which setting was given,
        /// not its value, except for size, alignment and number format.
        /// </summary>
        private static void AppendCell(List<string> bits, string label, MdxCellStyle s)
        {
            if (s == null)
            {
                return;
            }
            var parts = new List<string>();
            if (s.NoFill)
            {
                parts.Add("no fill");
            }
            else if (s.Fill.HasValue)
            {
                parts.Add("fill");
            }
            if (s.FontColor.HasValue)
            {
                parts.Add("font colour");
            }
            if (s.Bold.HasValue)
            {
                parts.Add(s.Bold.Value ? "bold" : "not bold");
            }
            if (s.Italic.HasValue)
            {
                parts.Add(s.Italic.Value ? "italic" : "upright");
            }
            if (s.FontSize.HasValue)
            {
                // The invariant culture keeps the size as e.g. "10.5" whatever the machine locale.
                parts.Add("size " + s.FontSize.Value.ToString(CultureInfo.InvariantCulture));
            }
            if (s.Align != null)
            {
                parts.Add("aligned " + s.Align);
            }
            if (s.Border != null)
            {
                parts.Add(s.Border == "all" ? "bordered" : "border off");
            }
            if (s.NumberFormat != null)
            {
                parts.Add("number format " + s.NumberFormat);
            }
            bits.Add(label + ": " + string.Join(", ", parts));
        }

        private static MdxCellStyle ParseCell(JToken node, string name, bool noNumberFormat, List<string> notes)
        {
            // A group that is absent, null or not an object (after string-to-JSON unwrapping)
            // counts as not given.
            var o = Element(node) as JObject;
            if (o == null)
            {
                return null;
            }
            // Key matching is exact and case-sensitive, so "Fill" is reported as an unknown
            // setting.
            var unknown = o.Properties().Select(p => p.Name).Where(k => !KnownKeys.Contains(k)).ToList();
            if (unknown.Count > 0)
            {
                throw new MdxStyleException(name + ": I do not know the setting" + (unknown.Count == 1 ? " " : "s ") + string.Join(", ", unknown) + ". Options: " + string.Join(", ", KnownKeys) + ".");
            }
            var s = new MdxCellStyle();
            // "none", "no fill" and "transparent" clear the fill. Anything else must resolve to a
            // colour or the parse throws.
            string fill = Str(o["fill"]);
            if (fill != null)
            {
                if (StyleNone(fill))
                {
                    s.NoFill = true;
                }
                else
                {
                    s.Fill = Resolve(fill, name + ".fill");
                }
            }
            string fc = Str(o["font_color"]);
            if (fc != null)
            {
                s.FontColor = Resolve(fc, name + ".font_color");
            }
            s.Bold = Flag(o["bold"], name + ".bold");
            s.Italic = Flag(o["italic"], name + ".italic");
            JToken fs = o["font_size"];
            if (fs != null && fs.Type != JTokenType.Null)
            {
                double size;
                // Numbers are taken directly. Strings are parsed with the invariant culture, e.g.
                // "11.5" gives 11.5. An unparseable string leaves size at 0 and so fails the range
                // check.
                if (fs.Type == JTokenType.Float || fs.Type == JTokenType.Integer)
                {
                    size = (double)fs;
                }
                else
                {
                    double.TryParse(Str(fs) ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out size);
                }
                // Sizes must be from 1 to 409 points inclusive.
                if (size < 1 || size > 409)
                {
                    throw new MdxStyleException(name + ".font_size: expected a number of points between 1 and 409 — e.g. 11.");
                }
                s.FontSize = size;
            }
            string align = Str(o["align"]);
            if (align != null)
            {
                align = align.ToLowerInvariant();
                // "centre" is accepted as "center". Case is folded first, so "Right" also passes.
                if (align == "centre")
                {
                    align = "center";
                }
                if (align != "left" && align != "center" && align != "right")
                {
                    throw new MdxStyleException(name + ".align: expected left, center or right.");
                }
                s.Align = align;
            }
            string border = Str(o["border"]);
            if (border != null)
            {
                border = border.ToLowerInvariant();
                if (border != "all" && border != "none")
                {
                    throw new MdxStyleException(name + ".border: expected all or none.");
                }
                s.Border = border;
            }
            string nf = Str(o["number_format"]);
            if (nf != null)
            {
                // On header groups the format is dropped and a note is recorded. Run appends that
                // note to the summary.
                if (noNumberFormat)
                {
                    notes.Add("number_format ignored on " + name.Replace('_', ' ') + " (it styles members, not numbers)");
                }
                else
                {
                    s.NumberFormat = nf;
                }
            }
            // A style whose IsEmpty is true becomes null, so the group counts as not given when
            // Parse checks for work to do.
            return s.IsEmpty ? null : s;
        }

        /// <summary>
        /// Turns a colour name or #RRGGBB into the int written to Interior.Color or Font.Color. The
        /// path, e.g. "values.fill", is named in the error when resolution fails.
        /// </summary>
        private static int Resolve(string value, string path)
        {
            int? c = ConditionalFormat.ResolveColor(value);
            if (c == null)
            {
                throw new MdxStyleException("Unknown colour \"" + value + "\" at " + path + " — use a name (dark blue, light green, grey, orange, red, yellow...), #RRGGBB, or none.");
            }
            return c.Value;
        }

        private static bool StyleNone(string value)
        {
            string v = value.Trim().ToLowerInvariant();
            return v == "none" || v == "no fill" || v == "transparent";
        }

        /// <summary>
        /// Lets a caller pass an object or array encoded as a JSON string. A string starting with {
        /// or [ is parsed. Any other token, or text that fails to parse, is returned unchanged.
        /// </summary>
        private static JToken Element(JToken node)
        {
            if (node == null || node.Type != JTokenType.String)
            {
                return node;
            }
            string s = ((string)node ?? "").Trim();
            if (!s.StartsWith("{", StringComparison.Ordinal) && !s.StartsWith("[", StringComparison.Ordinal))
            {
                return node;
            }
            try
            {
                return JToken.Parse(s);
            }
            catch
            {
                return node;
            }
        }

        /// <summary>
        /// Non-string tokens are converted with ToString, so the number 5 reads as "5". Null,
        /// missing and whitespace-only values all become null, and other results are trimmed.
        /// </summary>
        private static string Str(JToken node)
        {
            if (node == null || node.Type == JTokenType.Null)
            {
                return null;
            }
            string s = node.Type == JTokenType.String ? (string)node : node.ToString();
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }

        /// <summary>
        /// Accepts a JSON boolean or a string bool.TryParse understands, such as "True" or "false".
        /// The number 1 fails TryParse and throws.
        /// </summary>
        private static bool? Flag(JToken node, string name)
        {
            if (node == null || node.Type == JTokenType.Null)
            {
                return null;
            }
            if (node.Type == JTokenType.Boolean)
            {
                return (bool)node;
            }
            if (bool.TryParse(node.ToString(), out bool b))
            {
                return b;
            }
            throw new MdxStyleException(name + ": expected true or false.");
        }

        /// <summary>
        /// Trims the parser's message; a null message becomes an empty string.
        /// </summary>
        private static string Clean(string message)
        {
            string m = (message ?? "").Trim();
            return m.StartsWith("Formatting failed:", StringComparison.OrdinalIgnoreCase) ? m.Substring("Formatting failed:".Length).Trim() : m;
        }
#endregion
    }
}
