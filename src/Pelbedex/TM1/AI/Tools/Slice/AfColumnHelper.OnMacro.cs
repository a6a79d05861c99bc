using System;
using System.Threading.Tasks;
using ExcelDna.Integration;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    public static partial class AfColumnHelper
    {
        /// <summary>Runs the body in a queued macro on Excel's thread; the task ends with its value or its exception.</summary>
        public static Task<T> OnMacro<T>(Func<T> body)
        {
            var tcs = new TaskCompletionSource<T>();
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                try { tcs.SetResult(body()); }
                catch (Exception ex) { tcs.SetException(ex); }
            });
            return tcs.Task;
        }
    }
}
