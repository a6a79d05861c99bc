/*
 * Registers three assistant tools that import lookup tables from the active workbook or audit them
 * against best-practice rules, each needing the user's confirmation. Every handler returns a task
 * at once and queues its real work as an Excel macro, because the work touches the live COM object
 * model. The macro completes a TaskCompletionSource, so the caller's task ends only after Excel
 * has run it. Failures become a failed ToolResult instead of a thrown exception. The argument
 * evaluation cache is cleared before and after each run, and the two import handlers open an audit
 * host workbook, import into it, and leave it active.
 */
using System;
using System.Threading.Tasks;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;

namespace Pelbedex.TM1.AI.Tools.Excel
{
    public static class AuditTools
    {
        /// <summary>
        /// Every tool has an empty Parameters object, and the handlers ignore the call argument, so
        /// none of them takes input from the assistant.
        /// </summary>
        public static void Register(ExcelToolExecutor exec)
        {
            exec.AddTool(
                new ToolDefinition
                {
                    Name = "import_seed_tables",
                    Description = "Detect seed/lookup tables on every worksheet of the active workbook and import them into the TM1 seed Cube (the [plugin] SeedLoadCubeName). The Admin Host resolves the real name. Use when the user asks to load/import seed or lookup tables.",
                    Parameters = new JObject(),
                    RequiresConfirmation = true,
                    Category = "audit",
                    HumanLabel = "Import seed tables"
                },
                call => AuditTools.ImportActiveSheetAsync());
            // audit_workbook is backed by ImportWorkbookAsync, which imports from the whole
            // workbook instead of one sheet.
            exec.AddTool(
                new ToolDefinition
                {
                    Name = "audit_workbook",
                    Description = "Detect seed/lookup tables across EVERY worksheet of the active Excel workbook, check each cell for Best Practice violations, and spill all findings into a shared 'BEST_PRACTICE_AUDIT' sheet (inserted before the first sheet) with links back to each source cell. Use when the user asks to audit or review the whole workbook.",
                    Parameters = new JObject(),
                    RequiresConfirmation = true,
                    Category = "audit",
                    HumanLabel = "Audit Excel workbook"
                },
                call => AuditTools.ImportWorkbookAsync());
            // audit_seed_tables opens the reviewer dialog on the active sheet instead of
            // importing.
            exec.AddTool(
                new ToolDefinition
                {
                    Name = "audit_seed_tables",
                    Description = "Open the Best Practice Reviewer on the active worksheet. Detects seed/lookup tables, checks each cell for violations, and writes results into a dedicated audit sheet per seed table, with links back to each source cell. Use when the user asks to audit or review seed tables.",
                    Parameters = new JObject(),
                    RequiresConfirmation = true,
                    Category = "audit",
                    HumanLabel = "Audit selected cells"
                },
                call => AuditTools.ReviewBestPracticesAsync());
        }

        // These tools touch the live COM model, so they are queued onto the Excel thread as a macro.
        private static Task<ToolResult> ImportActiveSheetAsync()
        {
            // Every path through the macro body, including early returns and the catch, calls
            // SetResult exactly once. Without that, the returned task would never finish.
            var tcs = new TaskCompletionSource<ToolResult>();
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                try
                {
                    // Clearing the cache both here and in finally keeps each run free of stale
                    // cached arguments, even when the run fails.
                    FunctionHelper.ClearArgumentEvaluationCache();
                    Application app = ExcelToolExecutor.GetExcelApplication();
                    Workbook wb = app.ActiveWorkbook;
                    // Each early exit sets a failed result before returning, so the awaiting
                    // caller still gets an answer.
                    if (wb == null) { tcs.SetResult(ToolResult.Fail("No active workbook.")); return; }
                    Worksheet activeSheet = app.ActiveSheet as Worksheet;
                    if (activeSheet == null) { tcs.SetResult(ToolResult.Fail("Active sheet is not a worksheet.")); return; }
                    // The audit host is opened before the source workbook is activated again. The
                    // source must be active during the import, and the host is activated last so
                    // the user ends on the results.
                    Workbook auditHost = global::Addin.SheetsDetector.OpenAuditHost(app);

                    app.ActiveWindow.DisplayGridlines = false;
                    wb.Activate();
                    // Passing activeSheet limits the import to that one sheet; the workbook
                    // variant below passes no sheet.
                    global::Addin.SheetsDetector.ImportSeedTables(auditHost, wb, activeSheet);
                    auditHost.Activate();
                    tcs.SetResult(ToolResult.Ok("Imported seed tables from worksheet '" + activeSheet.Name + "'."));
                }
                catch (Exception ex)
                {
                    tcs.SetResult(ToolResult.Fail("Error importing seed tables: " + ex.Message));
                }
                finally
                {
                    FunctionHelper.ClearArgumentEvaluationCache();
                }
            });
            return tcs.Task;
        }

        private static Task<ToolResult> ImportWorkbookAsync()
        {
            var tcs = new TaskCompletionSource<ToolResult>();
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                try
                {
                    FunctionHelper.ClearArgumentEvaluationCache();
                    Application app = ExcelToolExecutor.GetExcelApplication();
                    Workbook activeWb = app.ActiveWorkbook;
                    if (activeWb == null) { tcs.SetResult(ToolResult.Fail("No active workbook.")); return; }

                    // The worksheet count is read before the audit host is opened, and it is used
                    // only in the success message.
                    int sheetCount = activeWb.Worksheets.Count;
                    Workbook auditHost = global::Addin.SheetsDetector.OpenAuditHost(app);
                    app.ActiveWindow.DisplayGridlines = false;
                    activeWb.Activate();
                    // Without a sheet argument, every worksheet of the source workbook is scanned.
                    global::Addin.SheetsDetector.ImportSeedTables(auditHost, activeWb);
                    auditHost.Activate();
                    tcs.SetResult(ToolResult.Ok("Imported seed tables from '" + activeWb.Name + "' (" + sheetCount.ToString() + " sheets)."));
                }
                catch (Exception ex)
                {
                    tcs.SetResult(ToolResult.Fail("Error importing seed tables: " + ex.Message));
                }
                finally
                {
                    FunctionHelper.ClearArgumentEvaluationCache();
                }
            });
            return tcs.Task;
        }

        private static Task<ToolResult> ReviewBestPracticesAsync()
        {
            var tcs = new TaskCompletionSource<ToolResult>();
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                try
                {
                    FunctionHelper.ClearArgumentEvaluationCache();
                    Worksheet sheet = ExcelToolExecutor.GetExcelApplication().ActiveSheet as Worksheet;
                    if (sheet == null) { tcs.SetResult(ToolResult.Fail("Active sheet is not a worksheet.")); return; }

                    Pelbedex.TM1.BestPractices.CustomRuleSet rules;
                    // The dialog returns the number of seed tables it found and hands back the
                    // rule set through the out parameter. For example, 2 tables on sheet "Plan"
                    // gives "Best Practice audit complete on 'Plan': 2 seed table(s) found, …",
                    // while 0 gives the "No seed tables found" text.
                    int seedTables = Pelbedex.TM1.UI.BestPracticeReviewerDialog.Open(sheet, out rules);
                    string msg = seedTables > 0
                        ? string.Format("Best Practice audit complete on '{1}': {0} seed table(s) found, violations written to their per-seed-table audit sheets.", seedTables, sheet.Name)
                        : "No seed tables found in the selection on '" + sheet.Name + "'.";
                    // The rule set's Summary is appended only when it is non-empty. Each Details
                    // entry is then added after a single space, in order.
                    if (!string.IsNullOrEmpty(rules.Summary)) msg += " (" + rules.Summary + ").";
                    foreach (string d in rules.Details) msg += " " + d;
                    tcs.SetResult(ToolResult.Ok(msg));
                }
                catch (Exception ex)
                {
                    tcs.SetResult(ToolResult.Fail("Error importing seed tables: " + ex.Message));
                }
                finally
                {
                    FunctionHelper.ClearArgumentEvaluationCache();
                }
            });
            return tcs.Task;
        }
    }
}
