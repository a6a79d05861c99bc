/*
 * Reports the layout of the active form in two ways: as compact JSON from a registered tool, and
 * as a plain-text summary from BuildAfStructureText. The tool's handler ignores its arguments and
 * queues its work into Excel's macro context, completing a task from there so the caller awaits a
 * result produced on Excel's thread. The JSON holds the view's instance, cube and title
 * selections, the column and row axes chosen by AfColumnHelper.PickAxes, and the data range
 * address. The text builder runs synchronously on whatever form it is given, reading a column-axis
 * snapshot and the titles.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pelbedex.TM1.AI.Interfaces;
using Pelbedex.TM1.API;
using Pelbedex.TM1.ActiveFormV2;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    public static class ActiveFormStructureTools
    {
        /// <summary>
        /// Largest number of tuples written per axis; the truncated flag reports when an axis holds
        /// more.
        /// </summary>
        const int TupleColumnCap = 100;

        public static void Register(SliceToolExecutor exec)
        {
            // The handler discards its argument, and the tool runs without asking for
            // confirmation.
            exec.Add(new ToolDefinition
            {
                Name = I18n.ToolGetActiveFormStructure,
                Description = I18n.ToolGetActiveFormStructureDesc,
                Parameters = JObject.Parse(I18n.ToolGetActiveFormStructureParams),
                RequiresConfirmation = false,
                Category = I18n.LabelCatActiveForm,
                HumanLabel = I18n.ToolGetActiveFormStructureLabel
            }, _ => RunOnExcelUi());
        }

        private static Task<ToolResult> RunOnExcelUi()
        {
            // Bridges the queued macro back to the awaiting caller; each path inside the lambda
            // sets the result once.
            var tcs = new TaskCompletionSource<ToolResult>();
            // Excel-DNA runs this lambda later on Excel's main thread, where the COM calls below
            // are allowed.
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                try
                {
                    AddIn.PrepareSelectionContext();
                    var af = AddIn.GetActiveForm();
                    if (af == null)
                    {
                        tcs.SetResult(ToolResult.Fail(I18n.AfErrNoActiveForm));
                        return;
                    }

                    // A null view still yields a payload: instance and cube become JSON nulls and
                    // titles an empty array.
                    var v = af.TM1RptView;
                    var payload = new JObject
                    {
                        [I18n.AfJsonInstance] = v?.Instance,
                        [I18n.AfJsonCube] = v?.Cube,
                        [I18n.AfJsonTitles] = v?.Titles != null
                            ? new JArray(v.Titles.Select(t => new JObject
                            {
                                [I18n.AfJsonDimension] = t.Dimension,
                                [I18n.AfJsonHierarchy] = t.Hierarchy,
                                [I18n.AfJsonElement]   = t.Element
                            }))
                            : new JArray()
                    };

                    // Axes that are not found are left out, so those keys may be missing from the
                    // payload.
                    AfColumnHelper.PickAxes(af, out var colAxis, out var rowAxis);
                    if (colAxis != null) payload[I18n.AfJsonColumnAxis] = SerializeAxis(colAxis);
                    if (rowAxis != null) payload[I18n.AfJsonRowAxis] = SerializeAxis(rowAxis);

                    if (af.TM1RptDataRange != null)
                    {
                        // A failed address lookup is swallowed, so the payload is still returned,
                        // just without the data-range key.
                        try
                        {
                            // Relative A1 style gives an address such as B5:F20 rather than
                            // $B$5:$F$20.
                            payload[I18n.AfJsonDataRange] = af.TM1RptDataRange.get_Address(
                                false, false, XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
                        }
                        catch { }
                    }

                    tcs.SetResult(ToolResult.Ok(payload.ToString(Formatting.None)));
                }
                catch (Exception ex)
                {
                    // Any other failure is reported as a failed result carrying the exception
                    // message after the localized prefix.
                    tcs.SetResult(ToolResult.Fail(I18n.ValidateErrExecException + ex.Message));
                }
            });
            return tcs.Task;
        }

        /// <summary>
        /// Tolerates a null axis, returning empty hierarchies, empty tuples and a false truncated
        /// flag.
        /// </summary>
        private static JObject SerializeAxis(Pelbedex.TM1.API.Axis axis)
        {
            var hierNames = axis?.Hierarchies != null
                ? axis.Hierarchies.Select(h => (JToken)new JObject
                {
                    [I18n.AfJsonDimension] = h.Dimension?.Name,
                    [I18n.AfJsonHierarchy] = h.Name
                }).ToArray()
                : new JToken[0];

            var tuples = new JArray();
            if (axis?.Tuples != null)
            {
                // Tuples with null Members are skipped after the cap is applied, so they still use
                // up slots among the first 100.
                foreach (var t in axis.Tuples.Take(TupleColumnCap))
                {
                    if (t.Members == null) continue;
                    // A one-member tuple is written as a bare name such as "Jan", and a longer one
                    // as an array such as ["Jan","Actual"].
                    tuples.Add(t.Members.Length == 1
                        ? (JToken)t.Members[0].Name
                        : new JArray(t.Members.Select(m => (JToken)m.Name)));
                }
            }

            // The truncated flag compares the axis's full tuple count with the cap, so skipped
            // tuples do not change it: 150 tuples gives true.
            return new JObject
            {
                [I18n.AfJsonHierarchies]    = new JArray(hierNames),
                [I18n.AfJsonTuples]         = tuples,
                [I18n.AfJsonTuplesTruncated]= axis != null && axis.Tuples != null && axis.Tuples.Length > TupleColumnCap
            };
        }

        public static string BuildAfStructureText(ActiveForm af)
        {
            // Returns null rather than empty text when there is no form or view.
            if (af == null || af.TM1RptView == null) return null;
            var v = af.TM1RptView;
            var snap = AfColumnHelper.SnapshotColumnAxis(af);

            var sb = new StringBuilder();
            sb.Append(I18n.AfStructHdr);
            sb.Append(I18n.AfStructCube).Append(v.Cube ?? I18n.EmptyValue);
            if (!string.IsNullOrEmpty(v.Instance))
                sb.Append(I18n.AfStructInstance).Append(v.Instance).Append(I18n.GreaterThan);
            sb.Append('\n');

            // The selector section appears only when the snapshot succeeded and names a dimension.
            if (snap != null && snap.Ok && !string.IsNullOrEmpty(snap.Dimension))
            {
                sb.Append(I18n.AfStructSelectorRow);
                sb.Append(I18n.AfStructRowAxis).Append(snap.Dimension).Append('\n');
                if (snap.Columns != null && snap.Columns.Count > 0)
                {
                    // Empty member names are dropped before the cap of 12: with 20 left, 12 are
                    // listed and the note reports 8 more.
                    var vals = snap.Columns.Select(c => c.Member).Where(s => !string.IsNullOrEmpty(s)).ToList();
                    var cap = vals.Take(12).ToList();
                    sb.Append(I18n.AfStructSelectorValues).Append(string.Join(I18n.AfStructValueSep, cap)).Append(']');
                    if (vals.Count > cap.Count) sb.Append(I18n.AfStructValuesTruncated).Append(vals.Count - cap.Count).Append(I18n.GreaterThan);
                    sb.Append('\n');
                }
                if (!string.IsNullOrEmpty(snap.RowDimension))
                {
                    sb.Append(I18n.AfStructYAxis);
                    sb.Append(I18n.AfStructRowAxis).Append(snap.RowDimension).Append('\n');
                }
            }

            if (v.Titles != null && v.Titles.Count > 0)
            {
                sb.Append(I18n.AfStructAxes);
                foreach (var t in v.Titles)
                {
                    sb.Append(I18n.AfStructRowAxis).Append(t.Dimension);
                    // The hierarchy is printed only when it is set and differs from the dimension
                    // name.
                    if (!string.IsNullOrEmpty(t.Hierarchy) && t.Hierarchy != t.Dimension)
                        sb.Append(I18n.AfStructHierarchy).Append(t.Hierarchy);
                    sb.Append(I18n.AfStructElementEq).Append(t.Element).Append('\n');
                }
            }

            return sb.ToString();
        }
    }
}
