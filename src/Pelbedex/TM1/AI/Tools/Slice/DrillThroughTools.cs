/*
 * Provides two AI tools for the TM1 cell under the selection: one lists its drill-through scripts
 * together with the instance, cube and tuple, the other opens a named script in the add-in's
 * browser. Both run the same checks in the same order inside a queued Excel macro: a DB formula
 * must be found for the cell, drill-through must be available, and a null script list is treated
 * as empty. Each outcome, including any exception, is delivered through a TaskCompletionSource as
 * a ToolResult.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ExcelDna.Integration;
using Newtonsoft.Json.Linq;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    // AI tools for drilling through a cell: list the drill-through targets
    // available for the cell under the current selection, and open one in the
    // browser. The Excel work is marshalled onto the Excel main thread via
    // ExcelAsyncUtil.QueueAsMacro + TaskCompletionSource.
    public static class DrillThroughTools
    {
        public static void Register(SliceToolExecutor exec)
        {
            // Neither tool requires confirmation; open_drillthrough only shows a browser window.
            exec.Add(new ToolDefinition { Name = @"list_drillthroughs", Description = @"List the drill-through targets available for the cell under the current selection (e.g. a 'Drill Cube' view). Click a cell that came from a TM1 report first; returns the drill-through names, which you can pass to open_drillthrough.", Parameters = JObject.Parse(@"{ ""type"": ""object"", ""properties"": {} }"), RequiresConfirmation = false, Category = GlobalResources.Label_CategorySlice, HumanLabel = GlobalResources.Label_listDrillthroughs }, args => ListDrillThroughs());
            exec.Add(new ToolDefinition { Name = @"open_drillthrough", Description = @"Open a drill-through for the cell under the current selection. Use an exact name returned by list_drillthroughs.", Parameters = JObject.Parse(@"{ ""type"": ""object"", ""properties"": { ""name"": { ""type"": ""string"" } }, ""required"": [""name""] }"), RequiresConfirmation = false, Category = GlobalResources.Label_CategorySlice, HumanLabel = GlobalResources.Label_openDrillthrough }, args => OpenDrillThrough(args.Arguments));
        }

        private static Task<ToolResult> ListDrillThroughs()
        {
            var tcs = new TaskCompletionSource<ToolResult>();
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                try
                {
                    AddIn.PrepareSelectionContext();
                    var dbFormula = AddIn.GetDBFormula();
                    if (dbFormula == null)
                    {
                        tcs.SetResult(ToolResult.Fail(GlobalResources.Msg_needCubeCell));
                        return;
                    }
                    if (!AddIn.DrillThroughAvailable())
                    {
                        tcs.SetResult(ToolResult.Fail(GlobalResources.Msg_noDrillthrough));
                        return;
                    }
                    var scripts = AddIn.GetDrillThroughScripts() ?? new Pelbedex.TM1.API.DrillthroughScript[0];
                    // Output shape is
                    // {"instance","cube","tuple":[...],"drillthroughs":[{"name","type"}]}, with
                    // tuple members rendered Dimension:Hierarchy:Element; with no scripts the
                    // drillthroughs array is empty.
                    var result = new JObject
                    {
                        [@"instance"] = dbFormula.Instance,
                        [@"cube"] = dbFormula.Cube,
                        [@"tuple"] = new JArray(dbFormula.Tuple.Select(m => (JToken)(m.Dimension + @":" + m.Hierarchy + @":" + m.Element))),
                        [@"drillthroughs"] = new JArray(scripts.Select(s => (JToken)new JObject
                        {
                            [@"name"] = s.Name,
                            [@"type"] = s.Type
                        }))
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

        private static Task<ToolResult> OpenDrillThrough(JObject args)
        {
            // The name is checked before queuing, so a blank name fails without touching Excel.
            var name = (string)args[@"name"];
            if (string.IsNullOrWhiteSpace(name))
                return Task.FromResult(ToolResult.Fail(GlobalResources.Msg_specifyDrill));
            var tcs = new TaskCompletionSource<ToolResult>();
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                try
                {
                    AddIn.PrepareSelectionContext();
                    var dbFormula = AddIn.GetDBFormula();
                    if (dbFormula == null)
                    {
                        tcs.SetResult(ToolResult.Fail(GlobalResources.Msg_needCubeCell));
                        return;
                    }
                    if (!AddIn.DrillThroughAvailable())
                    {
                        tcs.SetResult(ToolResult.Fail(GlobalResources.Msg_noDrillthrough));
                        return;
                    }
                    var scripts = AddIn.GetDrillThroughScripts() ?? new Pelbedex.TM1.API.DrillthroughScript[0];
                    // Matching is exact and case-sensitive; if several scripts share a name, the
                    // first one is used.
                    var script = scripts.FirstOrDefault(s => s.Name == name);
                    if (script == null)
                    {
                        var available = string.Join(GlobalResources.Text_commaSep, scripts.Select(s => @"""" + s.Name + @""""));
                        tcs.SetResult(ToolResult.Fail(@"No drill-through named """ + name + @""". Available: " + (available.Length == 0 ? GlobalResources.Text_none : available) + GlobalResources.Msg_useListDrillthroughs));
                        return;
                    }
                    // Only types containing "Server" or "URLGet" (case-sensitive substring) can be
                    // opened here; a null type is rejected too.
                    if (script.Type == null || (!script.Type.Contains(@"Server") && !script.Type.Contains(@"URLGet")))
                    {
                        tcs.SetResult(ToolResult.Fail(@"The drill-through """ + script.Type + @""" """ + script.Name + GlobalResources.Msg_cannotOpenFromHere));
                        return;
                    }
                    var instance = Pelbedex.TM1.API.Instances.Current[dbFormula.Instance];
                    var titles = new System.Collections.Generic.List<string>();
                    // Every dimension, hierarchy and element name goes through EscapeURLName
                    // twice, while instance, cube and script names below are escaped once.
                    foreach (var t in dbFormula.Tuple)
                        titles.Add(MemberHelper.EscapeURLName(MemberHelper.EscapeURLName(t.Dimension)) + @":" + MemberHelper.EscapeURLName(MemberHelper.EscapeURLName(t.Hierarchy)) + @":" + MemberHelper.EscapeURLName(MemberHelper.EscapeURLName(t.Element)));
                    // The format resource receives the web server URL in use, the instance, cube
                    // and script names, and the title segments joined with the empty-text
                    // resource.
                    var url = string.Format(GlobalResources.Format_urlDrillthroughPut, AddIn.WebServer().UrlInUse, MemberHelper.EscapeURLName(instance.Name), MemberHelper.EscapeURLName(dbFormula.Cube), MemberHelper.EscapeURLName(script.Name), string.Join(GlobalResources.Text_empty, titles));
                    // The window title is the drill-through prefix followed by the script name.
                    AddIn.Browser().ShowBrowser(GlobalResources.Prefix_drillThroughWindow + script.Name, url);
                    tcs.SetResult(ToolResult.Ok(GlobalResources.Msg_openingDrill + script.Name));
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
