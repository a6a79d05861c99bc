/*
 * Registers four argument-free AI tools: sheet calculate, sheet rebuild, workbook calculate and
 * workbook rebuild. Each runs one Commands handler on Excel's main thread and reports a fixed
 * label on success. Def builds the shared definition shape, and ExcelOnMain wraps any handler in a
 * queued macro whose outcome comes back through a TaskCompletionSource.
 */
using System;
using System.Threading.Tasks;
using ExcelDna.Integration;
using Newtonsoft.Json.Linq;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    // AI tools for refreshing the sheet(s). Each runs one of the existing
    // command handlers (which take no arguments) on the Excel main thread
    // via ExcelAsyncUtil.QueueAsMacro + TaskCompletionSource.
    public static class RefreshTools
    {
        public static void Register(SliceToolExecutor exec)
        {
            // All four tools take an empty-object schema and skip confirmation; the args passed to
            // each lambda are ignored.
            exec.Add(Def(@"refresh_active_sheet", @"Refresh the current active sheet: re-runs any TM1 formulas on the visible sheet (recalculates values). Does not restructure anything — for rebuilding the whole report use rebuild_active_sheet.", @"{ ""type"": ""object"", ""properties"": {} }", false, GlobalResources.Label_refreshActiveSheet), args => ExcelOnMain(Commands.CalculateSheet, GlobalResources.Label_CommandCalculated));
            exec.Add(Def(@"rebuild_active_sheet", @"Rebuild the current active sheet: a full reblend/rebind of all TM1 formulas on the visible sheet. Use for stronger refreshes than refresh_active_sheet.", @"{ ""type"": ""object"", ""properties"": {} }", false, GlobalResources.Label_rebuildActiveSheet), args => ExcelOnMain(Commands.RebuildSheet, GlobalResources.Label_CommandRebuild));
            exec.Add(Def(@"refresh_workbook", @"Refresh the whole workbook: recalculate every sheet.", @"{ ""type"": ""object"", ""properties"": {} }", false, GlobalResources.Label_refreshWorkbook), args => ExcelOnMain(Commands.Calculate, GlobalResources.Label_CommandRefreshed));
            exec.Add(Def(@"rebuild_workbook", @"Rebuild the whole workbook: full reblend/rebind of every sheet.", @"{ ""type"": ""object"", ""properties"": {} }", false, GlobalResources.Label_rebuildWorkbook), args => ExcelOnMain(Commands.RebuildAllSheets, GlobalResources.Label_CommandRebuildAll));
        }

        /// <summary>
        /// The category is always the slice category; the schema text is parsed here at
        /// registration, so malformed JSON throws from Register rather than when a tool runs.
        /// </summary>
        private static ToolDefinition Def(string name, string description, string schemaJson, bool confirm, string label) => new ToolDefinition
        {
            Name = name,
            Description = description,
            Parameters = JObject.Parse(schemaJson),
            RequiresConfirmation = confirm,
            Category = GlobalResources.Label_CategorySlice,
            HumanLabel = label
        };

        /// <summary>
        /// The returned task completes only after Excel runs the queued macro. The success message
        /// is fixed per tool and says nothing about what the handler changed.
        /// </summary>
        private static Task<ToolResult> ExcelOnMain(Action action, string okMessage)
        {
            var tcs = new TaskCompletionSource<ToolResult>();
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                try
                {
                    // The handler runs synchronously inside the macro; Ok is set only if it
                    // returns without throwing, and any exception becomes a Fail result carrying
                    // its message.
                    action();
                    tcs.SetResult(ToolResult.Ok(okMessage));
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
