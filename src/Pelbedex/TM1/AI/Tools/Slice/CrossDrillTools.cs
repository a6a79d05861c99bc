/*
 * Provides two AI tools that pivot an Active Form report. One returns the title members pinned in
 * the form's report view as a JSON array. The other moves a chosen title onto the rows axis by
 * building a cross drill from the row tuple under the current selection. Titles are matched by the
 * Dimension:Hierarchy:Element string from MemberToString, so the text the listing tool returns is
 * exactly what the cross-drill tool expects back. Cross drilling assumes the selection, the form's
 * data range and the cellset's row axis all describe the same report.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    // AI tools for pivoting ("cross-drilling") a report: list the dimensions
    // currently pinned in the report titles, and move one of them onto the rows
    // axis. Excel / ActiveForm work is marshalled onto the Excel main thread via
    // ExcelAsyncUtil.QueueAsMacro + TaskCompletionSource.
    public static class CrossDrillTools
    {
        /// <summary>
        /// Only cross_drill_report sets RequiresConfirmation; the listing tool takes an
        /// empty-object schema and ignores its arguments.
        /// </summary>
        public static void Register(SliceToolExecutor exec)
        {
            exec.Add(new ToolDefinition { Name = @"list_report_titles", Description = @"List the dimensions pinned in the current Active Form report's titles (each member rendered as Dimension:Hierarchy:Element). Returns a JSON array. Call this before cross_drill_report.", Parameters = JObject.Parse(@"{ ""type"": ""object"", ""properties"": {} }"), RequiresConfirmation = false, Category = GlobalResources.Label_CategorySlice, HumanLabel = GlobalResources.Label_listReportTitles }, args => ListReportTitles());
            exec.Add(new ToolDefinition { Name = @"cross_drill_report", Description = @"'Cross drill' / pivot the active form report: select the cell on the Active Form's rows axis whose member matches 'rows' (a title can only cross drill onto the column/row it actually sits on — put the cursor anywhere in that row first, e.g. on the parent/total row of that level), then pass the title member (Dimension:Hierarchy:Element, exactly as returned by list_report_titles) as 'title'. That title dimension is removed from the report titles and placed on the rows axis; the rest of the titles are kept. This modifies the workbook and re-queries TM1. Requires confirmation.", Parameters = JObject.Parse(@"{ ""type"": ""object"", ""properties"": { ""title"": { ""type"": ""string"" } }, ""required"": [""title""] }"), RequiresConfirmation = true, Category = GlobalResources.Label_CategorySlice, HumanLabel = GlobalResources.Label_crossDrillReport }, args => CrossDrill(args.Arguments));
        }

        private static Task<ToolResult> ListReportTitles()
        {
            // The task completes once the queued macro runs: every early exit sets a result before
            // returning, and the catch turns any exception into a Fail result so the task never
            // stays pending.
            var tcs = new TaskCompletionSource<ToolResult>();
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                try
                {
                    AddIn.PrepareSelectionContext();
                    var form = AddIn.GetActiveForm();
                    if (form == null)
                    {
                        tcs.SetResult(ToolResult.Fail(GlobalResources.Msg_noActiveForm));
                        return;
                    }
                    // A missing report view or title list is treated as an empty list, so the tool
                    // succeeds with {"titles":[]} instead of failing.
                    var titles = form.TM1RptView != null && form.TM1RptView.Titles != null ? form.TM1RptView.Titles : new System.Collections.Generic.List<Pelbedex.TM1.Member>();
                    var result = new JObject
                    {
                        [@"titles"] = new JArray(titles.Select(t => (JToken)t.MemberToString()))
                    };
                    tcs.SetResult(ToolResult.Ok(result.ToString(Newtonsoft.Json.Formatting.None)));
                }
                catch (Exception ex)
                {
                    tcs.SetResult(ToolResult.Fail(@"Error: " + ex.Message));
                }
            });
            return tcs.Task;
        }

        private static Task<ToolResult> CrossDrill(JObject args)
        {
            // The title is checked before anything is queued to Excel; a missing or
            // whitespace-only value fails at once with an already completed task.
            var title = (string)args[@"title"];
            if (string.IsNullOrWhiteSpace(title))
                return Task.FromResult(ToolResult.Fail(GlobalResources.Msg_specifyTitle));
            var tcs = new TaskCompletionSource<ToolResult>();
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                try
                {
                    AddIn.PrepareSelectionContext();
                    var form = AddIn.GetActiveForm();
                    if (form == null)
                    {
                        tcs.SetResult(ToolResult.Fail(GlobalResources.Msg_noActiveFormCross));
                        return;
                    }
                    // Matching is plain string equality on MemberToString, so it is case-sensitive
                    // and must reproduce the listed text character for character.
                    var match = form.TM1RptView.Titles.FirstOrDefault(t => t.MemberToString() == title);
                    if (match == null)
                    {
                        // On no match, the error quotes every current title separated by the comma
                        // resource, or shows the "none" text when there are no titles.
                        var available = string.Join(GlobalResources.Text_commaSep, form.TM1RptView.Titles.Select(t => @"""" + t.MemberToString() + @""""));
                        tcs.SetResult(ToolResult.Fail(@"No title matches """ + title + @""". Current titles: " + (available.Length == 0 ? GlobalResources.Text_none : available) + GlobalResources.Msg_useListDrillthroughs));
                        return;
                    }
                    var app = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;
                    var selection = app.Selection as Range;
                    if (selection == null)
                    {
                        tcs.SetResult(ToolResult.Fail(GlobalResources.Msg_selectCell));
                        return;
                    }
                    var dataRange = form.TM1RptDataRange;
                    if (dataRange == null)
                    {
                        tcs.SetResult(ToolResult.Fail(GlobalResources.Msg_noDataRange));
                        return;
                    }
                    // The row offset from the top of the data range indexes the row-axis tuples;
                    // e.g. a data range starting on row 10 with the selection's first row on 13
                    // gives tuple index 3.
                    var clickedRow = selection.Row - dataRange.Row;
                    // The offset must be non-negative and below the number of row tuples, and the
                    // cellset must have at least two axes; otherwise the user is asked to select a
                    // title row.
                    if (clickedRow < 0 || form.Cellset == null || form.Cellset.Axes == null || form.Cellset.Axes.Length < 2 || clickedRow >= form.Cellset.Axes[1].Tuples.Length)
                    {
                        tcs.SetResult(ToolResult.Fail(GlobalResources.Msg_selectTitleRow));
                        return;
                    }
                    // Titles receives the row tuple's members first and then every report title
                    // except the matched one; TitlesFromRows keeps only the row members.
                    var crossDrill = new Pelbedex.TM1.ActiveFormV2.CrossDrill();
                    crossDrill.Titles = new System.Collections.Generic.List<Pelbedex.TM1.Member>();
                    crossDrill.TitlesFromRows = new System.Collections.Generic.List<Pelbedex.TM1.Member>();
                    int i = 0;
                    // Tuple members are paired by position with Axes[1].Hierarchies[i], so i must
                    // advance in step with the loop to pick the right dimension and hierarchy
                    // names.
                    foreach (var element in form.Cellset.Axes[1].Tuples[clickedRow].Members)
                    {
                        var _member = new Pelbedex.TM1.Member(((Pelbedex.TM1.API.NameResult)form.Cellset.Axes[1].Hierarchies[i].Dimension).Name, ((Pelbedex.TM1.API.NameResult)form.Cellset.Axes[1].Hierarchies[i]).Name, element.Name);
                        crossDrill.Titles.Add(_member);
                        crossDrill.TitlesFromRows.Add(_member);
                        // Padding is overwritten on each pass, so it ends as the Indent2 of the
                        // tuple's last member.
                        crossDrill.Padding = element.Indent2;
                        i++;
                    }
                    // Exclusion compares strings, so any title whose MemberToString equals the
                    // match's is dropped as well.
                    foreach (var t in form.TM1RptView.Titles)
                    {
                        if (match.MemberToString() != t.MemberToString())
                        {
                            crossDrill.Titles.Add(t);
                        }
                    }
                    // The matched title becomes the new rows member; the cross drill is added to
                    // the form's list and given its Parent before BuildCrossDrill runs on the
                    // active sheet.
                    crossDrill.Rows = match;
                    form.CrossDrills.Add(crossDrill);
                    crossDrill.Parent = form;
                    var worksheet = app.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
                    crossDrill.BuildCrossDrill(worksheet);
                    tcs.SetResult(ToolResult.Ok(GlobalResources.Msg_crossDrilled + match.MemberToString() + GlobalResources.Msg_crossDrilled2));
                }
                catch (Exception ex)
                {
                    tcs.SetResult(ToolResult.Fail(@"Error: " + ex.Message));
                }
            });
            return tcs.Task;
        }
    }
}
