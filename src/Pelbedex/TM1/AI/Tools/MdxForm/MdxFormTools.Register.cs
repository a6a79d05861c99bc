using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Messages = Localization.Messages;

namespace Pelbedex.TM1.AI.Tools.MdxForm
{
    public static partial class MdxFormTools
    {
        /// <summary>
        /// Registers the form tools with the executor: build, options, check, inspect, undo, query and
        /// set, and the single edits (add, remove, filter, title, layout) that run through
        /// RunWithContextAsync. Names, descriptions and schemas are the folder's resource texts.
        /// </summary>
        internal static void Register(MdxFormToolExecutor exec)
        {
            Add(exec, Resources.TOOL_BUILD_NAME, Resources.TOOL_BUILD_DESCRIPTION, Resources.TOOL_BUILD_SCHEMA, true, call => BuildMdxAsync(call.Arguments));
            Add(exec, Resources.TOOL_OPTIONS_NAME, Resources.TOOL_OPTIONS_DESCRIPTION, Resources.TOOL_OPTIONS_SCHEMA, true, call => SetFormOptionsAsync(call.Arguments));
            Add(exec, Resources.TOOL_CHECK_NAME, Resources.TOOL_CHECK_DESCRIPTION, Resources.TOOL_CHECK_SCHEMA, true, call => CheckAsync(call.Arguments));
            Add(exec, Resources.TOOL_INSPECT_NAME, Resources.TOOL_INSPECT_DESCRIPTION, Resources.TOOL_INSPECT_SCHEMA, false, call => InspectAsync());
            Add(exec, Resources.TOOL_UNDO_NAME, Resources.TOOL_UNDO_DESCRIPTION, Resources.TOOL_UNDO_SCHEMA, true, call => WriteAsync(call.Arguments));
            Add(exec, Resources.TOOL_QUERY_NAME, Resources.TOOL_QUERY_DESCRIPTION, Resources.TOOL_QUERY_SCHEMA, false, call => RunQueryAsync(call.Arguments));
            Add(exec, Resources.TOOL_SET_NAME, Resources.TOOL_SET_DESCRIPTION, Resources.TOOL_SET_SCHEMA, true, call => RunSetAsync(call.Arguments));
            Add(exec, Resources.TOOL_ADD_NAME, Resources.TOOL_ADD_DESCRIPTION, Resources.TOOL_ADD_SCHEMA, true, call => RunWithContextAsync(context => ApplyOptionsAsync(context, call.Arguments, true)));
            Add(exec, Resources.TOOL_REMOVE_NAME, Resources.TOOL_REMOVE_DESCRIPTION, Resources.TOOL_REMOVE_SCHEMA, true, call => RunWithContextAsync(context => ApplyOptionsAsync(context, call.Arguments, false)));
            Add(exec, Resources.TOOL_FILTER_NAME, Resources.TOOL_FILTER_DESCRIPTION, Resources.TOOL_FILTER_SCHEMA, true, call => RunWithContextAsync(context => ApplyFiltersAsync(context, call.Arguments)));
            Add(exec, Resources.TOOL_TITLE_NAME, Resources.TOOL_TITLE_DESCRIPTION, Resources.TOOL_TITLE_SCHEMA, true, call => RunWithContextAsync(context => ApplyTitleAsync(context, call.Arguments)));
            Add(exec, Resources.TOOL_LAYOUT_NAME, Resources.TOOL_LAYOUT_DESCRIPTION, Resources.TOOL_LAYOUT_SCHEMA, true, call => RunWithContextAsync(context => ApplyLayoutAsync(context, call.Arguments)));
        }

        private static void Add(MdxFormToolExecutor exec, string name, string description, string schema, bool confirm, Func<ToolCall, Task<ToolResult>> handler)
        {
            exec.RegisterTool(new ToolDefinition
            {
                Name = name,
                Description = description,
                Parameters = JObject.Parse(schema),
                RequiresConfirmation = confirm,
                Category = "MDX Form"
            }, handler);
        }

        /// <summary>A one-line account of a query: its column and row dimensions with their sets, and its header selections.</summary>
        internal static string DescribeQuery(MdxQuery query)
        {
            List<string> parts = new List<string>
            {
                MdxEdits.AxisName(MdxAxis.Columns) + (query.NonEmptyColumns ? " (non empty)" : "") + ": " + string.Join(" * ", query.Columns.Select(f => f.Dimension + " " + MdxText.Braced(f.Set))),
                MdxEdits.AxisName(MdxAxis.Rows) + (query.NonEmptyRows ? " (non empty)" : "") + ": " + string.Join(" * ", query.Rows.Select(f => f.Dimension + " " + MdxText.Braced(f.Set)))
            };
            if (query.Headers.Count > 0)
            {
                parts.Add(MdxEdits.AxisName(MdxAxis.Headers) + ": " + string.Join(", ", query.Headers.Select(h => h.Dimension + " = " + h.Value)));
            }

            return string.Join("; ", parts) + ".";
        }

        /// <summary>
        /// The write-back note of a form's MDX: with write-back on, the cells of members the query
        /// calculates in its WITH clause cannot be written back. Null when there is nothing to note.
        /// </summary>
        internal static string GetValidationMessage(string mdx, bool writeBack)
        {
            return writeBack && Regex.IsMatch(mdx, @"^\s*WITH\s", RegexOptions.IgnoreCase) ? " Write-back: the cells of calculated members (WITH) are read-only." : null;
        }

        /// <summary>
        /// A batch row that sets the write-back flag and/or the headers-on-sheet flag. The flags are
        /// handed back to the batch; a row that changes neither against the form is a note.
        /// </summary>
        private static ActionOutcome ApplySheetFlags(FormContext context, JObject row, ref bool? writeBack, ref bool? headersOnSheet)
        {
            bool? writeBackFlag = ToNullableBool(row[Messages.we()]);
            bool? headersFlag = ToNullableBool(row[Messages.wF()]);
            if (!writeBackFlag.HasValue && !headersFlag.HasValue)
                return WrapResult(ToolResult.Fail(Messages.wf()));

            bool changed = false;
            List<string> parts = new List<string>();
            if (headersFlag.HasValue)
            {
                headersOnSheet = headersFlag;
                changed |= headersFlag.Value != context.Selection.FormRef.HeadersOnSheet;
                parts.Add(headersFlag.Value ? Messages.wh() : Messages.wH());
            }
            if (writeBackFlag.HasValue)
            {
                writeBack = writeBackFlag;
                changed |= writeBackFlag.Value != context.Selection.FormRef.WriteBack;
                parts.Add(writeBackFlag.Value ? Messages.wg() : Messages.wG());
            }

            return new ActionOutcome { Succeeded = !changed, Message = string.Join(Messages.CX(), parts) };
        }

        /// <summary>The factors of an axis as JSON, each with the member the checked axis's first tuple holds for it.</summary>
        private static JArray BuildFactorArray(List<MdxFactor> factors, MdxAxisInfo axis)
        {
            return new JArray(factors.Select((f, i) => new JObject
            {
                [Messages.Dim()] = f.Dimension,
                [Messages.Value()] = f.Set,
                [Resources.FIRST_MEMBER] = axis != null && i < axis.FirstTuple.Count ? axis.FirstTuple[i] : null,
            }));
        }

        private static string BuildMemberName(string dimension, string hierarchy, string element)
        {
            return new HierarchyKey { Dimension = dimension, Hierarchy = hierarchy }.BuildMemberName(element);
        }

        // The position markers of ResolveMdxAsync, from the folder's resource texts.
        private static string AppendMarker(string member) => member + Resources.MARKER_BETWEEN;

        private static string WrapInMarkers(string member) => Resources.MARKER_AFTER_OPEN + member + Resources.MARKER_AFTER_CLOSE;

        private static string WrapInAltMarkers(string member) => Resources.MARKER_BEFORE_OPEN + member + Resources.MARKER_BEFORE_CLOSE;

        private static string PrefixWithMarker(string member) => Resources.MARKER_FIRST + member;
    }
}
