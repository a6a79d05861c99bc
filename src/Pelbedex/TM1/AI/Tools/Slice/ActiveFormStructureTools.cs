/*
 * Describes the form open on the active worksheet for an assistant tool, either as single-line
 * JSON or as a plain-text summary. Register binds the JSON path to a tool name. GetStructureAsync
 * moves onto Excel's macro context, reads the view, title captions, picked axes and data range,
 * and completes a task with the serialized result. BuildAfStructureText builds the text form; it
 * prefers axes derived from the report's MDX query and falls back to a column-axis snapshot when
 * that query cannot be built. Both paths share CaptureTitleCaptions and ResolveTitleElement, so a
 * title shows the worksheet's current selection when one was read and the view's stored element
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Addin;
using Pelbedex.TM1.ActiveFormV2;
using Pelbedex.TM1.AI.Tools.MdxForm;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;
using Axis = Pelbedex.TM1.API.Axis;
using AxisMember = Pelbedex.TM1.API.Member;
using AxisTuple = Pelbedex.TM1.API.Tuple;
using Cellset = Pelbedex.TM1.API.Cellset;
using Hierarchy = Pelbedex.TM1.API.Hierarchy;
using Messages = Localization.Messages;
using Worksheet = Microsoft.Office.Interop.Excel.Worksheet;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    /// <summary>
    /// Tools exposing the structure of the ActiveForm currently open on the active worksheet:
    /// the instance and cube, the title selections, the members on the row and column axes
    /// and the address of the data range.
    /// </summary>
    public static class ActiveFormStructureTools
    {
        private const int MaxElementsPerAxis = 100; // hard cap on tuple elements echoed per axis (keeps output small)
        private const int MaxListedMembers = 12; // members listed per dimension in the text summary

        /// <summary>
        /// The handler ignores its call context, so whatever arguments arrive, the tool describes
        /// the form that is active when it runs.
        /// </summary>
        public static void Register(SliceToolExecutor exec)
        {
            exec.RegisterTool(new ToolDefinition
            {
                Name = TmToolNames.Form.StructureGet, // "tm_form_structure_get"
                Description = TM1.AI.Tools.SliceToolDescriptors.FormStructureGet,
                Parameters = JObject.Parse(TM1.AI.Tools.SliceToolSchemas.FormStructureGet),
                RequiresConfirmation = false,
                Category = TM1.AI.Tools.SliceToolDescriptors.FormsCategory,
                HumanLabel = TM1.AI.Tools.SliceToolDescriptors.FormStructureGetLabel
            }, c => GetStructureAsync());
        }

        /// <summary>
        /// Every path inside the queued macro sets a result, and exceptions become a Fail message,
        /// so callers get an Ok or Fail result rather than a faulted task.
        /// </summary>
        private static System.Threading.Tasks.Task<ToolResult> GetStructureAsync()
        {
            System.Threading.Tasks.TaskCompletionSource<ToolResult> tcs =
                new System.Threading.Tasks.TaskCompletionSource<ToolResult>();

            // Excel object model calls must run in a macro context on Excel's main thread, so the
            // work is queued there and this method returns the pending task at once.
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                try
                {
                    AddIn.PrepareSelectionContext(); // refresh the cached selection/form before reading it
                    ActiveForm af = AddIn.GetActiveForm();
                    // The return after Fail keeps the later code from setting the task a second
                    // time, which TaskCompletionSource would reject.
                    if (af == null)
                    {
                        tcs.SetResult(ToolResult.Fail("No active slice editor form found on the active worksheet."));
                        return;
                    }
                    // The view may be null; instance and cube then serialize as JSON nulls and
                    // titles as an empty array, so those three keys are always present.
                    TM1RptView view = af.TM1RptView;
                    // Captions are read once here and reused for every title below.
                    Dictionary<string, string> titleCaptions = CaptureTitleCaptions(af);

                    JObject result = new JObject
                    {
                        [TmToolParameters.Instance] = view == null ? null : view.Instance,
                        [TmToolParameters.Cube] = view == null ? null : view.Cube,
                        [TmToolParameters.Titles] = view != null && view.Titles != null
                            ? new JArray(view.Titles.Select(t => new JObject
                                {
                                    [TmToolParameters.Dimension] = t.Dimension,
                                    [TmToolParameters.Hierarchy] = t.Hierarchy,
                                    [TmToolParameters.Element] = ResolveTitleElement(titleCaptions, t)
                                }))
                            : new JArray()
                    };

                    // PickAxes decides which axis counts as rows and which as columns; an axis it
                    // leaves null just omits its key from the result.
                    AfColumnHelper.PickAxes(af, out Axis colAxis, out Axis rowAxis);
                    if (rowAxis != null)
                    {
                        result[TmToolParameters.RowAxis] = AxisSummaryJson(rowAxis);
                    }
                    if (colAxis != null)
                    {
                        result[TmToolParameters.ColumnAxis] = AxisSummaryJson(colAxis);
                    }
                    if (af.TM1RptDataRange != null)
                    {
                        try
                        {
                            // Both absolute flags are false, so the local A1 address has no dollar
                            // signs; if reading it throws, the range key is left out and the rest
                            // of the result is still returned.
                            result[TmToolParameters.Range] = (string)af.TM1RptDataRange.get_AddressLocal(false, false, XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
                        }
                        catch
                        {
                        }
                    }

                    // Formatting.None keeps the JSON on one line, in line with the compact output
                    // the caps aim for.
                    tcs.SetResult(ToolResult.Ok(result.ToString(Newtonsoft.Json.Formatting.None)));
                }
                catch (Exception ex)
                {
                    // Any failure above, from the worksheet, the form or the view, is reported
                    // with the exception's message appended.
                    tcs.SetResult(ToolResult.Fail("Could not read the active form structure: " + ex.Message));
                }
            });

            return tcs.Task;
        }

        /// <summary>
        /// Summarizes one axis as its dimension and hierarchy pairs, the first MaxElementsPerAxis
        /// tuples and a truncated flag.
        /// </summary>
        private static JObject AxisSummaryJson(Axis axis)
        {
            JObject[] hierarchies = axis?.Hierarchies == null
                ? new JObject[0]
                : axis.Hierarchies.Select(h => new JObject
                {
                    [TmToolParameters.Dimension] = h.Dimension?.Name,
                    [TmToolParameters.Hierarchy] = h.Name
                }).ToArray();

            JArray tuples = new JArray();
            // The total counts every tuple, including those skipped below for null members; with
            // 250 tuples only the first 100 are examined and truncated is true, while exactly 100
            // gives false.
            int totalTuples = axis?.Tuples?.Length ?? 0;
            if (axis?.Tuples != null)
            {
                foreach (AxisTuple tuple in axis.Tuples.Take(MaxElementsPerAxis))
                {
                    // Skipped tuples leave no placeholder, so fewer than 100 entries can appear
                    // even when truncated is true.
                    if (tuple.Members == null)
                    {
                        continue;
                    }

                    // A single-hierarchy tuple becomes a plain name string, a multi-hierarchy
                    // tuple an array of names in hierarchy order, such as ["A","B"].
                    if (tuple.Members.Length == 1)
                    {
                        tuples.Add(tuple.Members[0].Name);
                    }
                    else
                    {
                        tuples.Add(new JArray(tuple.Members.Select(m => (JToken)m.Name)));
                    }
                }
            }

            return new JObject
            {
                [TmToolParameters.Hierarchies] = new JArray(hierarchies.Cast<JToken>()),
                [TmToolParameters.Tuples] = tuples,
                [TmToolParameters.Truncated] = totalTuples > MaxElementsPerAxis
            };
        }

        /// <summary>
        /// Plain-text summary of the form: cube and instance, the row/column axes with a capped list of
        /// their members, and the title selections.
        /// </summary>
        public static string BuildAfStructureText(ActiveForm af)
        {
            // Returns null rather than an empty summary when there is no form or view, so callers
            // must check for null.
            if (af == null || af.TM1RptView == null)
            {
                return null;
            }

            TM1RptView view = af.TM1RptView;
            StringBuilder text = new StringBuilder();
            text.Append(Messages.RL());
            // The cube falls back to Messages.QN() when null, and the instance suffix is added
            // only when the instance is non-empty.
            text.Append(Messages.Rl()).Append(view.Cube ?? Messages.QN());
            if (!string.IsNullOrEmpty(view.Instance))
            {
                text.Append(Messages.KQ()).Append(view.Instance).Append(Messages.da());
            }
            text.Append('\n');

            // MDX-derived axes win and the snapshot is taken only when BuildQueryAxesText returns
            // null; an empty string from it, when neither axis has factors, suppresses the
            // snapshot and leaves the axis section blank.
            string queryAxes = BuildQueryAxesText(af);
            AfColumnHelper.ColumnAxisSnapshot snapshot = queryAxes == null ? AfColumnHelper.SnapshotColumnAxis(af) : null;
            if (queryAxes != null)
            {
                text.Append(queryAxes);
            }
            else if (snapshot != null && snapshot.Ok && !string.IsNullOrEmpty(snapshot.Dimension))
            {
                // The snapshot is used only when it succeeded and names a column dimension; for
                // rows it gives just the dimension name, with no members.
                text.Append(Messages.RM());
                text.Append(Messages.Rm()).Append(snapshot.Dimension).Append('\n');
                if (snapshot.Columns != null && snapshot.Columns.Count > 0)
                {
                    List<string> columnMembers = snapshot.Columns
                        .Select(c => c.Member)
                        .Where(m => !string.IsNullOrEmpty(m))
                        .ToList();
                    // At most MaxListedMembers names are listed, then the overflow count; with 15
                    // non-empty members, 12 are shown and 3 is appended.
                    List<string> shown = columnMembers.Take(MaxListedMembers).ToList();
                    text.Append(Messages.RN()).Append(string.Join(Messages.CX(), shown)).Append(']');
                    if (columnMembers.Count > shown.Count)
                    {
                        text.Append(Messages.Rn()).Append(columnMembers.Count - shown.Count).Append(Messages.da());
                    }
                    text.Append('\n');
                }
                if (!string.IsNullOrEmpty(snapshot.RowDimension))
                {
                    text.Append(Messages.RO());
                    text.Append(Messages.Rm()).Append(snapshot.RowDimension).Append('\n');
                }
            }

            // The hierarchy is printed only when it is set and differs from the dimension name, so
            // plain single-hierarchy titles stay short.
            if (view.Titles != null && view.Titles.Count > 0)
            {
                text.Append(Messages.Ro());
                // Captions are read here as well because this method does not go through
                // GetStructureAsync.
                Dictionary<string, string> titleCaptions = CaptureTitleCaptions(af);
                foreach (Member title in view.Titles)
                {
                    text.Append(Messages.Rm()).Append(title.Dimension);
                    if (!string.IsNullOrEmpty(title.Hierarchy) && title.Hierarchy != title.Dimension)
                    {
                        text.Append(Messages.RP()).Append(title.Hierarchy);
                    }
                    text.Append(Messages.Rp()).Append(ResolveTitleElement(titleCaptions, title)).Append('\n');
                }
            }

            return text.ToString();
        }

        // Title selections read from the active worksheet, keyed by dimension.
        private static Dictionary<string, string> CaptureTitleCaptions(ActiveForm af)
        {
            try
            {
                // Reads from Excel's active sheet rather than from the form; a non-worksheet sheet
                // or any exception yields an empty dictionary, and every title then falls back to
                // its stored element.
                Worksheet sheet = ((Application)ExcelDnaUtil.Application).ActiveSheet as Worksheet;
                if (sheet != null)
                {
                    return ActiveFormMdxBuilder.ReadTitleSelections(sheet, af);
                }
            }
            catch
            {
            }
            return new Dictionary<string, string>();
        }

        // Prefers the caption read from the worksheet, else the title's own element.
        private static string ResolveTitleElement(Dictionary<string, string> titleCaptions, Member title)
        {
            string caption;
            // A null dimension is looked up under Messages.Z() instead, since a dictionary lookup
            // with a null key throws; a missing key returns the title's own Element.
            if (!titleCaptions.TryGetValue(title.Dimension ?? Messages.Z(), out caption))
            {
                return title.Element;
            }
            return caption;
        }

        // Row/column axes as described by the report's MDX query, or null when it cannot be built.
        private static string BuildQueryAxesText(ActiveForm af)
        {
            try
            {
                Worksheet sheet = ((Application)ExcelDnaUtil.Application).ActiveSheet as Worksheet;
                if (sheet == null)
                {
                    return null;
                }

                string error;
                // A null state or query returns null, as does any exception, which makes
                // BuildAfStructureText fall back to the column snapshot.
                SliceState state = ActiveFormMdxBuilder.BuildReportRequest(sheet, af, out error);
                if (state == null || state.Query == null)
                {
                    return null;
                }

                StringBuilder text = new StringBuilder();
                // Rows are written before columns, and an axis with no factors contributes
                // nothing.
                AppendAxisFactors(text, Messages.RQ(), state.Query.Rows, state, af);
                AppendAxisFactors(text, Messages.Rq(), state.Query.Columns, state, af);
                return text.ToString();
            }
            catch
            {
                return null;
            }
        }

        private static void AppendAxisFactors(StringBuilder text, string axisLabel, List<MdxFactor> factors, SliceState state, ActiveForm af)
        {
            // An empty factor list writes no header, which is how BuildQueryAxesText can return an
            // empty string.
            if (factors.Count == 0)
            {
                return;
            }

            text.Append(Messages.kv()).Append(axisLabel).Append(Messages.RR());
            foreach (MdxFactor factor in factors)
            {
                text.Append(Messages.Rm()).Append(factor.Dimension).Append('\n');
                // Members come from the current cellset, not from the query;
                // state.GetOption(...).a supplies the display attribute, and a dimension absent
                // from the cellset is printed with its name only.
                List<string> members = CollectAxisMembers(af, factor.Dimension, state.GetOption(factor.Dimension).a);
                if (members.Count == 0)
                {
                    continue;
                }

                // The same cap as the snapshot path: with 20 members, 12 are shown and 8 is
                // appended.
                List<string> shown = members.Take(MaxListedMembers).ToList();
                text.Append(Messages.RN()).Append(string.Join(Messages.CX(), shown)).Append(']');
                if (members.Count > shown.Count)
                {
                    text.Append(Messages.Rn()).Append(members.Count - shown.Count).Append(Messages.da());
                }
                text.Append('\n');
            }
        }

        // Distinct member names of a dimension on the first cellset axis that carries it,
        // each followed by its display attribute when that differs from the name.
        private static List<string> CollectAxisMembers(ActiveForm af, string dimension, string displayAttribute)
        {
            List<string> names = new List<string>();
            Cellset cellset = af.Cellset;
            // With NoResults or a missing cellset the list is empty, and the caller then prints
            // the dimension without members.
            if (af.NoResults || cellset == null || cellset.Axes == null)
            {
                return names;
            }

            foreach (Axis axis in cellset.Axes)
            {
                if (axis == null || axis.Hierarchies == null || axis.Tuples == null)
                {
                    continue;
                }

                // Dimension names match case-insensitively, and the index is the hierarchy's
                // position within each tuple's members array.
                int index = Array.FindIndex(axis.Hierarchies,
                    h => h.Dimension != null && string.Equals(h.Dimension.Name, dimension, StringComparison.OrdinalIgnoreCase));
                if (index < 0)
                {
                    continue;
                }

                foreach (AxisTuple tuple in axis.Tuples)
                {
                    // Tuples too short to hold that position are skipped instead of throwing.
                    if (tuple.Members == null || tuple.Members.Length <= index)
                    {
                        continue;
                    }

                    AxisMember member = tuple.Members[index];
                    string name = member.Name;
                    if (string.IsNullOrEmpty(name))
                    {
                        continue;
                    }

                    string display;
                    // The display value is appended only when the attribute is named, present,
                    // non-empty and different from the name; otherwise the bare name is kept.
                    if (!string.IsNullOrEmpty(displayAttribute) && member.Attributes != null
                        && member.Attributes.TryGetValue(displayAttribute, out display)
                        && !string.IsNullOrEmpty(display) && display != name)
                    {
                        name = name + Messages.KQ() + display + Messages.da();
                    }
                    // Duplicates are checked on the final string, so the same name carrying two
                    // different display values gives two entries; entries keep the order they
                    // first appear in.
                    if (!names.Contains(name))
                    {
                        names.Add(name);
                    }
                }
                // Only the first axis that carries the dimension is read, and later axes are
                // ignored even if they also contain it.
                break;
            }

            return names;
        }
    }
}
