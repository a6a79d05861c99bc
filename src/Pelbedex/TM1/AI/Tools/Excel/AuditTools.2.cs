/*
 * Runs three confirmation-gated audit tools against the live Excel session: adding audit trails
 * for the active worksheet, removing them from the active workbook, and opening a best-practice
 * review of the active worksheet. Each tool queues its work as an Excel-DNA macro and returns a
 * task that a TaskCompletionSource completes once Excel runs it. Every path through the queued
 * work sets a success or failure result exactly once. The shared argument-evaluation cache is
 * cleared both before the work starts and in a finally block.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace Pelbedex.TM1.AI.Tools.Excel
{
    public static class AuditTools
    {
        /// <summary>
        /// Registers the three tools with empty parameter schemas, so the executor's lambdas ignore
        /// the incoming call and take no arguments.
        /// </summary>
        public static void Register(ExcelToolExecutor exec)
        {
            exec.RegisterTool(new ToolDefinition { Name = Loc.ToolAuditAddTrailsName, Description = Loc.ToolAuditAddTrailsDescription, Parameters = new Newtonsoft.Json.Linq.JObject(), RequiresConfirmation = true, Category = Loc.CatWriteFormat, HumanLabel = Loc.ToolAuditAddTrailsLabel }, _ => AddAuditTrailsAsync());
            exec.RegisterTool(new ToolDefinition { Name = Loc.ToolAuditDeleteTrailsName, Description = Loc.ToolAuditDeleteTrailsDescription, Parameters = new Newtonsoft.Json.Linq.JObject(), RequiresConfirmation = true, Category = Loc.CatWriteFormat, HumanLabel = Loc.ToolAuditDeleteTrailsLabel }, _ => DeleteAuditTrailsAsync());
            exec.RegisterTool(new ToolDefinition { Name = Loc.ToolAuditBestPracticeReviewName, Description = Loc.ToolAuditBestPracticeReviewDescription, Parameters = new Newtonsoft.Json.Linq.JObject(), RequiresConfirmation = true, Category = Loc.CatWriteFormat, HumanLabel = Loc.ToolAuditBestPracticeReviewLabel }, _ => RunBestPracticeReviewAsync());
        }

        private static Task<ToolResult> AddAuditTrailsAsync()
        {
            // The result is set from inside the queued delegate, so the caller's task stays
            // pending until Excel actually runs the macro.
            var tcs = new TaskCompletionSource<ToolResult>();
            // QueueAsMacro defers the delegate until Excel can run it in a macro context on its
            // main thread, where COM calls into the object model are allowed.
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                try
                {
                    // The cache is cleared before touching the workbook, and again in finally, so
                    // that it is reset on every exit path, including the early returns and
                    // exceptions.
                    FunctionHelper.ClearArgumentEvaluationCache();
                    var app = ExcelToolExecutor.App;
                    var wb = app.ActiveWorkbook;
                    if (wb == null) { tcs.SetResult(ToolResult.Fail(Loc.ToolErrorNoActiveWorkbook)); return; }
                    // A chart sheet or other non-worksheet fails the cast and becomes a failure
                    // result instead of an exception.
                    var ws = app.ActiveSheet as global::Microsoft.Office.Interop.Excel.Worksheet;
                    if (ws == null) { tcs.SetResult(ToolResult.Fail(Loc.ToolErrorActiveSheetNotWorksheet)); return; }

                    var auditWb = AuditTrailWriter.GetAuditWorkbook(app);
                    // Gridlines are turned off on whichever window is active after the audit
                    // workbook is obtained. The user's workbook is then reactivated before the
                    // trails are written.
                    app.ActiveWindow.DisplayGridlines = false;
                    wb.Activate();
                    AuditTrailWriter.WriteForWorksheet(auditWb, wb, ws);
                    // The audit workbook is activated at the end, so it is the window left in
                    // front of the user.
                    auditWb.Activate();
                    tcs.SetResult(ToolResult.Ok(Loc.ToolAuditAddTrailsSuccessPrefix + ws.Name + Loc.ToolAuditAddTrailsSuccessSuffix));
                }
                catch (Exception ex)
                {
                    // Any COM or writer exception becomes a failed result carrying its message, so
                    // the task never faults.
                    tcs.SetResult(ToolResult.Fail(Loc.ToolErrorPrefix + ex.Message));
                }
                finally
                {
                    FunctionHelper.ClearArgumentEvaluationCache();
                }
            });
            return tcs.Task;
        }

        private static Task<ToolResult> DeleteAuditTrailsAsync()
        {
            var tcs = new TaskCompletionSource<ToolResult>();
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                try
                {
                    FunctionHelper.ClearArgumentEvaluationCache();
                    var app = ExcelToolExecutor.App;
                    var wb = app.ActiveWorkbook;
                    if (wb == null) { tcs.SetResult(ToolResult.Fail(Loc.ToolErrorNoActiveWorkbook)); return; }

                    // The active workbook's worksheet count is read before RemoveFromWorkbook
                    // runs, and that number is reported in the success message.
                    int deleted = wb.Worksheets.Count;
                    var auditWb = AuditTrailWriter.GetAuditWorkbook(app);
                    app.ActiveWindow.DisplayGridlines = false;
                    wb.Activate();
                    AuditTrailWriter.RemoveFromWorkbook(auditWb, wb);
                    auditWb.Activate();
                    tcs.SetResult(ToolResult.Ok(
                        Loc.ToolAuditDeleteTrailsSuccessPrefix + wb.Name
                        + Loc.ToolAuditDeleteTrailsSuccessMiddle + deleted
                        + Loc.ToolAuditDeleteTrailsSuccessSuffix));
                }
                catch (Exception ex)
                {
                    tcs.SetResult(ToolResult.Fail(Loc.ToolErrorPrefix + ex.Message));
                }
                finally
                {
                    FunctionHelper.ClearArgumentEvaluationCache();
                }
            });
            return tcs.Task;
        }

        /// <summary>Open the Best-Practice reviewer dialog, scoped to the active
        /// worksheet, and report the number of findings.</summary>
        private static Task<ToolResult> RunBestPracticeReviewAsync()
        {
            var tcs = new TaskCompletionSource<ToolResult>();
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                try
                {
                    FunctionHelper.ClearArgumentEvaluationCache();
                    var app = ExcelToolExecutor.App;
                    var ws = app.ActiveSheet as global::Microsoft.Office.Interop.Excel.Worksheet;
                    if (ws == null)
                    {
                        tcs.SetResult(ToolResult.Fail(Loc.ToolErrorActiveSheetNotWorksheet));
                        return;
                    }
                    int findings = global::Pelbedex.TM1.UI.BestPracticeReviewerDialog.Open(ws);
                    // Zero findings selects the clean message. For example, a count of 3 selects
                    // the with-findings format, with 3 and the sheet name as its format arguments.
                    tcs.SetResult(findings > 0
                        ? ToolResult.Ok(string.Format(Loc.ToolAuditBpReviewDoneWithFindings, findings, ws.Name))
                        : ToolResult.Ok(string.Format(Loc.ToolAuditBpReviewDoneClean, ws.Name)));
                }
                catch (Exception ex)
                {
                    tcs.SetResult(ToolResult.Fail(Loc.ToolErrorPrefix + ex.Message));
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
