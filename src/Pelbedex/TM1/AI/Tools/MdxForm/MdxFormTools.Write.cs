/*
 * Runs three assistant tools over the selected planning form, and every failure comes back as a
 * failed ToolResult rather than as an exception. Each tool first locates the form with
 * CreateContextAsync. It then hands the sheet work to a state object whose methods run through
 * AfColumnHelper.OnMacro and report back through fields they fill. CheckAsync validates MDX on the
 * server and writes it either into a lone block or, once parsed, as a query. InspectAsync only
 * reads, and WriteAsync steps back through undo entries. Writes end in UpdateSinkAsync, which
 * keeps an undo entry only if the form rendered and otherwise restores the saved snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Pelbedex.TM1.AI;
using Pelbedex.TM1.AI.Tools.Slice;
using Newtonsoft.Json.Linq;
using Messages = Localization.Messages;

namespace Pelbedex.TM1.AI.Tools.MdxForm
{
    public static partial class MdxFormTools
    {
        /// <summary>
        /// Checks the supplied MDX against the server of the active form and writes
        /// the result back to the form. A failure is returned as a failed result,
        /// never thrown.
        /// </summary>
        public static async Task<ToolResult> CheckAsync(Newtonsoft.Json.Linq.JObject args)
        {
            var run = new FormRunState();
            // A missing argument falls back to Messages.Empty(), and trimming means all-whitespace
            // MDX counts as none and fails before any server call.
            run.Text = ((string)args[Messages.Mdx()] ?? Messages.Empty()).Trim();
            if (run.Text.Length == 0)
                return ToolResult.Fail(Messages.P4CheckMdxNeeds());  // no mdx supplied

            run.Selection = await CreateContextAsync(false);
            if (run.Selection.Error != null) return ToolResult.Fail(run.Selection.Error);
            // A formula that is neither a block nor composed has no MDX to replace, so it is
            // refused before the server is asked.
            if (run.Selection.FormRef.Kind == MdxSourceKind.OtherFormula)
                return ToolResult.Fail(Messages.P4CheckMdxNeedsMdx());

            var check = await MdxTm1.CheckAsync(run.Selection.Instance, run.Text);
            // Any non-null message from ShapeError stops here, so nothing is written for MDX the
            // server rejects.
            var checkError = MdxTm1.ShapeError(check);
            if (checkError != null) return ToolResult.Fail(checkError);

            if (run.Selection.FormRef.Kind == MdxSourceKind.Block)
            {
                // A lone MDX block is a one-cell sink.
                run.Snapshots = new SinkSnapshot[1];
                // The single slot in run.Snapshots is for run.Run to fill, and that snapshot is
                // what UpdateSinkAsync restores if the new block does not render.
                var snapError = await AfColumnHelper.OnMacro<string>(run.Run);
                if (snapError != null) return ToolResult.Fail(snapError);
                return await UpdateSinkAsync(run.Selection.FormRef, run.Snapshots[0],
                                             Messages.P4BlockWriteBackRule() + GetValidationMessage(run.Text, run.Selection.FormRef.WriteBack),
                                             check);
            }

            // A non-block form needs the MDX split into cube, axes and headers. When the parser
            // yields no query, its raw reason goes into the failure text.
            var parsed = await MdxParser.ParseAsync(run.Selection.Instance, run.Text);
            if (parsed.Query == null)
                return ToolResult.Fail(Messages.P4CheckMdxParse() + parsed.RawReason + Messages.Period());
            return await WriteQueryAsync(run.Selection, parsed.Query, Messages.P4MdxRelayAdvice());
        }

        /// <summary>
        /// Describes the active form as JSON: its id, sheet, instance, status, write-back
        /// flag, the parsed axes and headers or the server's reason, the axis
        /// cardinalities, the form's ranges and its MDX (cut at 2000 characters).
        /// </summary>
        public static async Task<ToolResult> InspectAsync()
        {
            var located = await CreateContextAsync(false);
            if (located.Error != null) return ToolResult.Fail(located.Error);

            var form = located.FormRef;
            // Readable is true only when a query was parsed and the form is not an other-formula
            // source, so a failed parse gives false for any kind.
            var doc = new JObject
            {
                [Messages.Sid()] = form.Id,
                [Messages.Name()] = form.SheetName,
                [Messages.Instance()] = form.Instance,
                [Messages.Status()] = form.Kind == MdxSourceKind.Block ? Messages.P4StatusKindBlock()
                               : form.Kind == MdxSourceKind.ArcComposed ? Messages.P4StatusKindArcComposed()
                               : Messages.P4StatusKindOtherFormula(),
                [Messages.Readable()] = located.Query() != null && form.Kind != MdxSourceKind.OtherFormula,
                [Messages.Wb()] = form.WriteBack,
                [Messages.HeadersOnSheet()] = form.HeadersOnSheet,
            };
            // check may be null; every use below tests it first, and the axis reads also test for
            // a missing axis.
            var check = located.Parsed.Check;
            // Both branches know the parent cube; the match reports it regardless of
            // whether the block re-parsed.
            if (check != null && check.Cube != null)
                doc[Messages.Cube()] = check.Cube;
            if (located.Query() != null)
            {
                var q = located.Query();
                // When a query exists, its cube overwrites the one taken from the check.
                doc[Messages.Cube()] = q.Cube;
                // Each axis pairs the parsed factors with the check's matching axis (0 for
                // columns, 1 for rows), or with null when there is no check.
                doc[Messages.Columns()] = BuildFactorArray(q.Columns, check == null ? null : check.Axis(0));
                doc[Messages.Rows()] = BuildFactorArray(q.Rows, check == null ? null : check.Axis(1));
                doc[Messages.Headers()] = new JArray((object[])q.Headers.Select(h => new JObject
                {
                    [Messages.Dim()] = h.Dim,
                    [Messages.Value()] = h.Value,
                    [Messages.Source()] = h.Source.ToString().ToLowerInvariant(),
                }).ToArray());
                doc[Messages.Nonempty()] = new JObject
                {
                    [Messages.Columns()] = q.NonEmptyColumns,
                    [Messages.Rows()] = q.NonEmptyRows,
                };
            }
            else
            {
                // An unusable block carries the words the server gave, not its axes.
                doc[Messages.RawReason()] = located.Parsed.RawReason;
                if (check != null && check.Error == null)
                {
                    // Without a query, the axes fall back to the hierarchy texts from a successful
                    // check, and a missing axis gives an empty array rather than dropping the key.
                    doc[Messages.Columns()] = new JArray((object[])(check.Axis(0) == null ? new List<MdxHierarchyRef>()
                                                                                     : check.Axis(0).Hierarchies)
                                                                  .Select(h => h.Text).ToArray());
                    doc[Messages.Rows()] = new JArray((object[])(check.Axis(1) == null ? new List<MdxHierarchyRef>()
                                                                                 : check.Axis(1).Hierarchies)
                                                              .Select(h => h.Text).ToArray());
                }
            }
            // Cardinality is written only when the check succeeded and both axes exist, so the
            // entry is never half filled.
            if (check != null && check.Error == null
                && check.Axis(0) != null && check.Axis(1) != null)
            {
                doc[Messages.Cardinality()] = new JObject
                {
                    [Messages.Columns()] = check.Axis(0).Cardinality,
                    [Messages.Rows()] = check.Axis(1).Cardinality,
                };
            }
            if (form.Kind == MdxSourceKind.OtherFormula)
            {
                // This fixed detail overwrites any raw reason the server gave for an other-formula
                // form.
                doc[Messages.RawReason()] = Messages.P4StatusOtherDetail();
            }
            // Ranges appear only when the form has a data address; the other addresses are copied
            // as they are.
            if (!string.IsNullOrEmpty(form.DataAddress))
            {
                doc[Messages.Ranges()] = new JObject
                {
                    [Messages.RangesHeadersCol()] = form.ColumnHeadersAddress,
                    [Messages.RangesHeadersRow()] = form.RowHeadersAddress,
                    [Messages.RangesData()] = form.DataAddress,
                    [Messages.RangesChart()] = form.ChartSourceAddress,
                    [Messages.RangesDefines()] = Messages.P4RangesDefinesRetained(),
                };
            }

            var mdx = form.Mdx ?? Messages.Empty();
            var blockWb = GetValidationMessage(mdx, form.WriteBack);
            if (blockWb != null) doc[Messages.BlockWriteBack()] = blockWb.Trim();
            // Long MDX is cut to keep the JSON small, so a 2500-character query becomes its first
            // 2000 characters plus the ellipsis marker.
            doc[Messages.Mdx()] = mdx.Length > 2000 ? mdx.Substring(0, 2000) + Messages.Ellipsis() : mdx;
            return ToolResult.Ok(doc.ToString(Newtonsoft.Json.Formatting.None));
        }

        /// <summary>
        /// Undoes the given number of steps (at least one) on the active form, reports
        /// what was undone, re-reads the form and says how many undo entries remain.
        /// </summary>
        public static async Task<ToolResult> WriteAsync(JObject args)
        {
            var undo = new UndoFormAction();
            // One step is the default and only a numeric token changes it. Math.Max lifts zero or
            // negative counts, so steps of 0 or -3 still undo one entry, and a string value is
            // ignored.
            undo.Index = 1;
            var steps = args[Messages.Steps()];
            if (steps != null)
            {
                if (steps.Type == JTokenType.Integer || steps.Type == JTokenType.Float)
                    undo.Index = Math.Max(1, (int)steps);
            }

            var located = await CreateContextAsync(false);
            if (located.Error != null) return ToolResult.Fail(located.Error);
            undo.Ref = located.FormRef;
            // Entries starts empty and is read after undo.Run returns, both for the cursor key and
            // for the summary.
            undo.Entries = new List<MdxUndoEntry>();

            var setError = await AfColumnHelper.OnMacro<string>(undo.Run);
            if (setError != null) return ToolResult.Fail(setError);

            // The last entry's snapshot is the selection the batch left the cursor on.
            undo.Key = undo.Entries[undo.Entries.Count - 1].Snapshot.ActiveCell;
            // The summary is built whether or not the form rendered, so even a failure says what
            // was undone.
            var rendered = await AfColumnHelper.OnMacro<bool>(undo.CheckRendered);

            var scope = string.Join(Messages.CommaSpace(), undo.Entries.Select(u => u.Summary));
            // The plural suffix is added only when more than one entry was undone.
            var summary = Messages.P4UndoUndid() + undo.Entries.Count + Messages.P4UndoStep() +
                          (undo.Entries.Count > 1 ? Messages.P4UndoPlural() : Messages.Empty()) +
                          Messages.P4UndoOn() + undo.Ref.Id + Messages.P4UndoThrough() + scope;
            if (!rendered)
                return ToolResult.Fail(summary + Messages.P4UndoNotRendered());

            // The form is located again because the undo changed it; if the re-read fails, the
            // summary simply carries no query description.
            var reread = await CreateContextAsync(false);
            if (reread.Error == null && reread.Query() != null)
                summary = summary + Messages.Separator() + DescribeQuery(reread.Query());

            // The remaining count is added only when it is above zero.
            var remaining = await AfColumnHelper.OnMacro<int>(undo.CountEntries);
            return ToolResult.Ok(summary + Messages.Space() + (remaining > 0 ? Messages.Separator() + remaining + Messages.P4UndoRemaining() : Messages.Empty()));
        }

        private static async Task<ToolResult> UpdateSinkAsync(MdxFormRef form, SinkSnapshot snapshot, string message, MdxCheckResult check)
        {
            var state = new SliceValidationState();
            state.Reference = form;
            state.Snapshot = snapshot;
            state.Message = message;
            // The offsets come from the checked axis cardinalities, axis 0 for RowOffset and axis
            // 1 for ColumnOffset, and both are zero when no check is given.
            state.RowOffset = check != null ? check.Axis(0).Cardinality : 0L;
            state.ColumnOffset = check != null ? check.Axis(1).Cardinality : 0L;

            // PushUndo runs only after the form rendered, so a failed write leaves no undo entry,
            // and RestoreSnapshot puts back the state captured before the write.
            if (await AfColumnHelper.OnMacro<bool>(state.IsRenderedRef))
            {
                await AfColumnHelper.OnMacro<bool>(state.PushUndo);
                return ToolResult.Ok(state.Message + Messages.P4SinkUpdated());
            }
            await AfColumnHelper.OnMacro<bool>(state.RestoreSnapshot);
            return ToolResult.Fail(Messages.P4SinkNotRendered());
        }

        private static async Task<ToolResult> WriteCheckedQueryAsync(CheckOutcome context, MdxQuery query, string prefix, MdxCheckResult check)
        {
            var writer = new SinkWriter();
            writer.Target = context;
            writer.Query = query;
            // The one slot is for WriteAndRebuild to fill, and UpdateSinkAsync restores it if
            // rendering fails.
            writer.Snapshots = new SinkSnapshot[1];

            var writeError = await AfColumnHelper.OnMacro<string>(writer.WriteAndRebuild);
            if (writeError != null) return ToolResult.Fail(writeError);

            // The write-back note is computed from the text MdxWriter produces for the query, not
            // from the MDX the caller sent.
            return await UpdateSinkAsync(writer.Target.FormRef, writer.Snapshots[0],
                                         prefix + Messages.P4QueryHeader() + DescribeQuery(writer.Query)
                                         + GetValidationMessage(MdxWriter.Write(writer.Query), writer.Target.FormRef.WriteBack),
                                         check);
        }
    }
}
