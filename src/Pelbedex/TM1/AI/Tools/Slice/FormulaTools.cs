/*
 * Exposes a confirmation-required tool that writes one assembled formula into an Excel cell,
 * validating arguments on the calling thread and deferring the write to Excel's macro queue, whose
 * outcome completes the returned task.
 */
using System.Linq;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    public static class FormulaTools
    {
        /// <summary>
        /// The handler receives only the call's arguments.
        /// </summary>
        public static void Register(SliceToolExecutor exec)
        {
            exec.Add(new ToolDefinition
            {
                Name = abo.aic.ML(),
                Description = abo.aic.Ml(),
                Parameters = Newtonsoft.Json.Linq.JObject.Parse(abo.aic.MM()),
                RequiresConfirmation = true,
                Category = abo.aic.Mj(),
                HumanLabel = abo.aic.Mm()
            }, call => SetCellFormula(call.Arguments));
        }

        private static System.Threading.Tasks.Task<ToolResult> SetCellFormula(Newtonsoft.Json.Linq.JObject args)
        {
            string cell = (string)args[abo.aic.MN()];
            string server = (string)args[abo.aic.Mn()];
            string cube = (string)args[abo.aic.MO()];
            string[] elements = args[abo.aic.Mo()]?.Select(x => (string)x).ToArray();
            // Any empty text argument, or a missing or empty element list, fails before Excel is
            // touched.
            if (string.IsNullOrEmpty(cell) || string.IsNullOrEmpty(server) || string.IsNullOrEmpty(cube) || elements == null || elements.Length == 0)
                return System.Threading.Tasks.Task.FromResult(ToolResult.Fail(abo.aic.MP()));

            // Each element is wrapped on both sides by the same piece, then joined in argument
            // order.
            string formula = abo.aic.Mp() + server + abo.aic.ff() + cube + abo.aic.MQ() + string.Join(abo.aic.Mq(), elements.Select(s => abo.aic.bw() + s + abo.aic.bw())) + abo.aic.DV();

            var completion = new System.Threading.Tasks.TaskCompletionSource<ToolResult>();
            // The returned task stays pending until Excel runs this queued action.
            ExcelDna.Integration.ExcelAsyncUtil.QueueAsMacro(() =>
            {
                try
                {
                    ((Microsoft.Office.Interop.Excel._Application)Excel.ExcelToolExecutor.GetApplication()).Range[cell, System.Type.Missing].Formula = formula;
                    completion.SetResult(ToolResult.Ok(abo.aic.XH() + formula + abo.aic.Xh() + cell));
                }
                catch (System.Exception x)
                {
                    // Errors become a failed result, so the task completes normally instead of
                    // faulting.
                    completion.SetResult(ToolResult.Fail(abo.aic.XI() + x.Message));
                }
            });
            return completion.Task;
        }
    }
}
