/*
 * Finds server elements whose names resemble a typed text, checks an MDX query on the server
 * before writing it to a form, returns a cube's dimensions as JSON, and applies a batch of form
 * edits. The batch path reads the active form into a working context, lets each edit change that
 * context in order, and then compares the result with the form's current query and flags. Only
 * when something differs does it check the query on the server, run the sheet write through a
 * macro call, and pass the check and snapshot on to update the form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Pelbedex.TM1.API;
using Pelbedex.TM1.AI.Tools.Slice;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Messages = global::Localization.Messages;

namespace Pelbedex.TM1.AI.Tools.MdxForm
{
    public static partial class MdxFormTools
    {
        /// <summary>
        /// Up to three elements, across the given dimensions, whose names come
        /// closest to the search text: each a dimension/element pair.
        /// </summary>
        private static async Task<List<Tuple<string, string>>> FindSimilarElementsAsync(string searchText, IList<MdxFactor> factors, Instance server)
        {
            var normalised = NormalizeKey(searchText);
            var candidates = new List<Tuple<int, string, string>>();

            // Without text there is nothing to match, so no element lookups are made.
            if (normalised.Length == 0)
                return new List<Tuple<string, string>>();

            foreach (var factor in factors)
            {
                Element[] elements;
                // A dimension whose elements cannot be read is skipped, so one failing hierarchy
                // does not stop suggestions from the others.
                try
                {
                    elements = await server.GetHierarchyElements(factor.Dimension, factor.Hierarchy) ?? new Element[0];
                }
                catch
                {
                    continue;
                }

                foreach (var element in elements)
                {
                    if (element == null || string.IsNullOrEmpty(element.Name))
                        continue;
                    var token = NormalizeKey(element.Name);
                    if (token.Length == 0)
                        continue;

                    // When one normalized key contains the other, the distance is just their
                    // length difference, so the edit distance is not computed. For example, a
                    // 3-character key inside a 7-character token gives distance 4.
                    var distance = token.Contains(normalised) || normalised.Contains(token) ? Math.Abs(token.Length - normalised.Length) : ComputeEditDistance(normalised, token);
                    // The limit is a third of the search key's length, but at least 2. A
                    // 9-character key allows 3 and a 4-character key allows 2, so the distance of
                    // 4 above is dropped.
                    if (distance <= System.Math.Max(2, normalised.Length / 3))
                        candidates.Add(System.Tuple.Create(distance, factor.Dimension, element.Name));
                }
            }

            // Closest matches come first, and equal distances are ordered by element name ignoring
            // case, so the order does not depend on which dimension was read first. At most three
            // pairs of dimension and element are kept.
            var chosen = candidates.OrderBy(candidate => candidate.Item1).ThenBy(candidate => candidate.Item3, StringComparer.OrdinalIgnoreCase).Take(3).Select(candidate => System.Tuple.Create(candidate.Item2, candidate.Item3)).ToList();
            return chosen;
        }

        /// <summary>
        /// Check the query's shape on the server, then write it to the form.
        /// </summary>
        private static async Task<ToolResult> WriteQueryAsync(CheckOutcome outcome, MdxQuery query, string outputName)
        {
            // The check result is passed on to WriteCheckedQueryAsync, so the query written is the
            // one that passed the shape test.
            var check = await MdxTm1.CheckAsync(outcome.Instance, MdxWriter.Write(query));
            var shapeError = MdxTm1.ShapeError(check);
            if (shapeError != null)
                return ToolResult.Fail(shapeError);

            return await WriteCheckedQueryAsync(outcome, query, outputName, check);
        }

        /// <summary>
        /// The dimensions of a cube on an instance, with their hierarchy details, as JSON.
        /// </summary>
        private static async Task<ToolResult> RunQueryAsync(JObject request)
        {
            var lookup = new CubeLookup();
            string error;
            // When no instance is found, the out error explains why, and it is returned as the
            // failure.
            lookup.Connection = ResolveInstance((string)request[Messages.pE()], out error);
            if (lookup.Connection == null)
                return ToolResult.Fail(error);

            lookup.Name = (string)request[Messages.qc()];
            // The cube is the first server key that MatchesName accepts, and the server's spelling
            // is returned rather than the typed name. An instance with no cube list fails the same
            // way as a name that does not match.
            var cubeName = lookup.Connection.Cubes == null ? null : lookup.Connection.Cubes.Keys.FirstOrDefault(lookup.MatchesName);
            if (cubeName == null)
                return ToolResult.Fail(Messages.aiT() + lookup.Name + Messages.anj() + lookup.Connection.Name + Messages.Io());

            // All dimensions load at the same time, and Task.WhenAll keeps their results in the
            // cube's dimension order.
            var dimensions = await Task.WhenAll(lookup.Connection.CubeDimensions(cubeName).Select(lookup.LoadHierarchyInfoAsync));

            // The instance and cube are written under the same keys the request used.
            var result = new JObject { [Messages.pE()] = lookup.Connection.Name, [Messages.qc()] = cubeName };
            result[Messages.qT()] = new JArray(dimensions);
            return ToolResult.Ok(result.ToString(Formatting.None));
        }

        /// <summary>
        /// Apply a list of edits to the active form, one row at a time; stops at
        /// the first edit that fails. A changed query is checked before the
        /// sheet is rewritten.
        /// </summary>
        private static async Task<ToolResult> RunSetAsync(JObject request)
        {
            var action = new ApplyFormAction();

            var write = request[Messages.aNT()] as JArray;
            if (write == null || write.Count == 0)
                return ToolResult.Fail(Messages.aNt());
            // Every entry must be a JSON object. One entry of another kind rejects the whole batch
            // before anything is applied.
            var rows = write.OfType<JObject>().ToList();
            if (rows.Count != write.Count)
                return ToolResult.Fail(Messages.aNU());

            action.Selection = await CreateContextAsync(rows.Any(DelegateCache.Shared.IsRelevantPayload));
            if (action.Selection.Error != null)
                return ToolResult.Fail(action.Selection.Error);

            action.Ref = action.Selection.FormRef;
            var context = CreateContext(action.Selection);
            var changes = new List<string>();
            var notes = new List<string>();
            // Null means that no row set this flag. The checks after the loop only compare flags
            // that a row actually set.
            action.ApplyFlag = null;
            action.ExtraFlag = null;

            for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                var row = rows[rowIndex];
                // A missing action name becomes the fallback text and then falls through to the
                // unknown-action failure.
                var actionName = ((string)row[Messages.ST()] ?? Messages.Z()).Trim().ToLowerInvariant();

                ActionOutcome outcome;
                if (actionName == Messages.aNu())
                    outcome = await ApplyOptionsAsync(context, row, true);
                else if (actionName == Messages.aNV())
                    outcome = await ApplyOptionsAsync(context, row, false);
                else if (actionName == Messages.aOz())
                    outcome = await ApplyFiltersAsync(context, row);
                else if (actionName == Messages.aNW())
                    outcome = await ApplyTitleAsync(context, row);
                else if (actionName == Messages.aNw())
                    outcome = await ApplyLayoutAsync(context, row);
                else if (actionName == Messages.aNX())
                    outcome = ApplySheetFlags(context, row, ref action.ApplyFlag, ref action.ExtraFlag);
                else
                    outcome = WrapResult(ToolResult.Fail(Messages.aNx() + (string)row[Messages.ST()] + Messages.aoA()));

                // A non-null Result ends the batch at this row, and the row is reported counting
                // from 1. This return comes before the sheet write below, so this method writes
                // none of the earlier rows' edits. The failure text gets an extra part only when
                // earlier rows exist.
                if (outcome.Result != null)
                {
                    var prefix = Messages.aNy() + (rowIndex + 1).ToString() + Messages.KQ() + actionName + Messages.aNZ();
                    return outcome.Result.Success
                        ? ToolResult.Ok(prefix + outcome.Result.Content + Messages.aoa())
                        : ToolResult.Fail(prefix + outcome.Result.Error + Messages.aNz() + (rowIndex > 0 ? Messages.anA() : Messages.Z()) + Messages.Io());
                }

                (outcome.Succeeded ? notes : changes).Add(outcome.Message);
            }

            // The comparison is by reference, so an edit counts as a query change only if it
            // replaced the query object in the context.
            var queryChanged = !ReferenceEquals(context.Query, action.Selection.Query());
            var headersChanged = action.ExtraFlag.HasValue && action.ExtraFlag.Value != action.Ref.HeadersOnSheet;
            var writeBackChanged = action.ApplyFlag.HasValue && action.ApplyFlag.Value != action.Ref.WriteBack;
            // When nothing differs from the form, no server check or sheet write happens, and only
            // the notes are returned.
            if (!queryChanged && !headersChanged && !writeBackChanged)
                return ToolResult.Ok(Messages.aoB() + action.Ref.Id + Messages.aDK() + string.Join(Messages.du(), notes));

            MdxCheckResult check = null;
            // The query is checked only when it changed. Otherwise check stays null when it is
            // handed to UpdateSinkAsync.
            if (queryChanged)
            {
                check = await MdxTm1.CheckAsync(action.Selection.Instance, MdxWriter.Write(context.Query));
                var shapeError = MdxTm1.ShapeError(check);
                if (shapeError != null)
                    return ToolResult.Fail(shapeError + Messages.aNp());
            }

            // A query is passed to the write step only when the query itself or the header setting
            // changed.
            action.Query = queryChanged | headersChanged ? context.Query : null;
            action.Snapshots = new SinkSnapshot[1];
            // Run goes through the macro call, and a non-null string it returns is treated as the
            // error.
            var macroError = await AfColumnHelper.OnMacro<string>(action.Run);
            if (macroError != null)
                return ToolResult.Fail(macroError);

            // The validation text uses the new query if there is one, or the form's current MDX.
            // The write-back value is the one a row set, or the form's current value.
            var summary = string.Concat(
                Messages.aob(),
                action.Ref.Id,
                Messages.cd(),
                string.Join(Messages.du(), changes),
                notes.Count > 0 ? Messages.anb() + string.Join(Messages.du(), notes) : Messages.Z(),
                Messages.wI(),
                context.Query != null ? Messages.du() + DescribeQuery(context.Query) : Messages.Z(),
                GetValidationMessage(context.Query != null ? MdxWriter.Write(context.Query) : action.Ref.Mdx, action.ApplyFlag ?? action.Ref.WriteBack));

            // The first snapshot slot and the server check, which may be null, go to the form
            // update together with the summary.
            return await UpdateSinkAsync(action.Ref, action.Snapshots[0], summary, check);
        }
    }
}
