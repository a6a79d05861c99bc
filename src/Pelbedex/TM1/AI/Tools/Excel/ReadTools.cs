using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Office.Interop.Excel;
using ExcelDna.Integration;

namespace Pelbedex.TM1.AI.Tools.Excel
{
    /// <summary>
    /// read-only workbook tools. the selection is read on excel's macro thread via
    /// ExcelAsyncUtil; the interop object graph is never touched off that thread.
    /// </summary>
    public static class ReadTools
    {
        public static void Register(ExcelToolExecutor exec)
        {
            exec.Register(new ToolDefinition
            {
                Name = abo.aic.PC(),
                Description = abo.aic.Pc(),
                Parameters = new JObject(),
                RequiresConfirmation = false,
                Category = abo.aic.OP()
            }, call => GetSelection());
        }

        /// <summary>
        /// Completes only after the queued macro runs, so the tool call waits for excel's main
        /// thread. Errors become a failed result instead of a faulted task.
        /// </summary>
        static Task<ToolResult> GetSelection()
        {
            var tcs = new TaskCompletionSource<ToolResult>();
            // QueueAsMacro runs the callback on excel's main thread when excel is ready; the
            // interop calls in ReadSelection must not run elsewhere.
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                try { tcs.SetResult(ReadSelection()); }
                catch (Exception ex) { tcs.SetResult(ToolResult.Fail(abo.aic.XI() + ex.Message)); }
            });
            return tcs.Task;
        }

        /// <summary>must run on excel's main thread (caller guarantees this)</summary>
        static ToolResult ReadSelection()
        {
            var app = ExcelToolExecutor.Excel();
            // Selection may be a chart or shape rather than cells; the cast then yields null and
            // the tool fails.
            var range = app.Selection as Microsoft.Office.Interop.Excel.Range;
            if (range == null) return ToolResult.Fail(abo.aic.PD());

            var sb = new System.Text.StringBuilder();
            sb.Append(abo.aic.of()).AppendLine(range.Worksheet.Name);
            sb.Append(abo.aic.oG()).AppendLine(range.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1));
            sb.Append(abo.aic.og()).Append(range.Rows.Count)
              .Append(abo.aic.oH()).AppendLine(range.Columns.Count.ToString());
            sb.AppendLine(abo.aic.oh());

            // Enumerates every cell of the selection that lies within the sheet's used range, so
            // whole columns or sheets do not walk millions of empty cells.
            var cells = range.Application.Intersect(range, range.Worksheet.UsedRange);
            if (cells != null)
            foreach (Microsoft.Office.Interop.Excel.Range cell in cells.Cells)
            {
                sb.Append(abo.aic.oj()).Append(cell.get_Address(false, false, XlReferenceStyle.xlA1)).Append(abo.aic.NB());
                // Empty cells have a null Value2 and get a placeholder so each line still has a
                // value.
                sb.Append(cell.Value2 ?? abo.aic.oK());
                // The formula is appended after the value, so the assistant sees both the computed
                // result and its source.
                if (cell.HasFormula) sb.Append(abo.aic.ok()).Append((string)cell.Formula).Append(abo.aic.cr());
                sb.AppendLine();
            }
            return ToolResult.Ok(sb.ToString());
        }
    }
}
