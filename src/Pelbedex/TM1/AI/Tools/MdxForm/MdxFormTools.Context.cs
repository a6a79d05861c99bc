/*
 * Turns a tool call's JSON input into an MDX query for a worksheet form, checks that query on the
 * TM1 server and writes it into the active sheet. BuildMdxAsync validates the input, resolves the
 * instance and cube, and takes the query either from a saved view or from an axis spec. It then
 * checks the query's shape, renders it through AfColumnHelper.OnMacro calls and answers with a
 * JSON summary. RunWithContextAsync and CreateContextAsync serve the other path: they load the
 * form in the active selection and pass it to a resolver, which may leave a query to be written
 * back. GetAxisTextAsync and CheckFactorAsync read axis tuples and hierarchy members for those
 * resolvers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Pelbedex.TM1.API;
using Pelbedex.TM1.AI.Tools.Slice;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Pelbedex.TM1.AI.Tools.MdxForm
{
    public static partial class MdxFormTools
    {
        /// <summary>
        /// The resolver's outcome is tried in a fixed order. A ready Result is returned as is.
        /// Succeeded yields Ok with the message and nothing is written. Otherwise bagContext.Query
        /// is written back, so a resolver that wants a write must set Query on the context it was
        /// given.
        /// </summary>
        private static async Task<ToolResult> RunWithContextAsync(Func<FormContext, Task<ActionOutcome>> resolver)
        {
            // Passing true makes CreateContextAsync reject forms that have no parsable query, so
            // the context always has one when the resolver runs.
            CheckOutcome loadedSource = await CreateContextAsync(true);
            if (loadedSource.Error != null)
            {
                return ToolResult.Fail(loadedSource.Error);
            }

            FormContext bagContext = CreateContext(loadedSource);
            ActionOutcome outcome = await resolver(bagContext);
            if (outcome.Result != null)
            {
                return outcome.Result;
            }

            if (outcome.Succeeded)
            {
                return ToolResult.Ok(outcome.Message);
            }

            return await WriteQueryAsync(loadedSource, bagContext.Query, outcome.Message);
        }

        private static async Task<string> GetAxisTextAsync(FormContext request, MdxAxis axis, int tupleIndex)
        {
            // The check result is cached on the request. Later calls for other axes or tuple
            // indexes reuse it instead of asking the server again.
            if (request.CheckResult == null)
            {
                request.CheckResult = await MdxTm1.CheckAsync(request.Instance, MdxWriter.Write(request.Query));
            }

            // Columns maps to axis 0 and every other axis to 1. A failed check gives null here
            // rather than an exception.
            MdxAxisInfo info = request.CheckResult.Error == null ? request.CheckResult.Axis(axis == MdxAxis.Columns ? 0 : 1) : null;
            // An index past the end of the first tuple yields null. For example, index 2 on a
            // first tuple of two members returns null.
            return (info != null && tupleIndex < info.FirstTuple.Count) ? info.FirstTuple[tupleIndex] : null;
        }

        /// <summary>Builds the MDX of an MDX-form sheet from a TM1 view or an explicit axis spec on a cube, checks it on the server and writes it to the active sheet.</summary>
        public static async Task<ToolResult> BuildMdxAsync(JObject input)
        {
            var formState = new ExpectedNameMatcher();
            formState.ExpectedName = (string)input[Localization.Messages.qc()];
            string viewName = (string)input[Localization.Messages.hg()];
            JObject spec = input[Localization.Messages.and()] as JObject;
            // The spec may arrive as a JSON object or as a string holding JSON. A string that
            // fails to parse ends the call with a failure.
            if (spec == null && input[Localization.Messages.and()] != null && input[Localization.Messages.and()].Type == JTokenType.String)
            {
                try
                {
                    spec = JObject.Parse((string)input[Localization.Messages.and()]);
                }
                catch
                {
                    return ToolResult.Fail(Localization.Messages.anE());
                }
            }

            // The label defaults, then is trimmed and lowercased before the allowed-value check
            // below. For example, " X " becomes "x".
            formState.Label = ((string)input[Localization.Messages.anF()] ?? Localization.Messages.anf()).Trim().ToLowerInvariant();
            bool useParsedForm = ToNullableBool(input[Localization.Messages.wF()]).GetValueOrDefault();
            if (string.IsNullOrWhiteSpace(formState.ExpectedName))
            {
                return ToolResult.Fail(Localization.Messages.anG());
            }

            if (string.IsNullOrWhiteSpace(viewName) && spec == null)
            {
                return ToolResult.Fail(Localization.Messages.ang());
            }

            // Exactly one source is allowed. Giving neither a view nor a spec fails above, and
            // giving both fails here.
            if (!string.IsNullOrWhiteSpace(viewName) && spec != null)
            {
                return ToolResult.Fail(Localization.Messages.anH());
            }

            if (formState.Label != Localization.Messages.anf() && formState.Label != Localization.Messages.aNg())
            {
                return ToolResult.Fail(Localization.Messages.anI());
            }

            formState.Instance = ResolveInstance((string)input[Localization.Messages.pE()], out string instanceError);
            if (formState.Instance == null)
            {
                return ToolResult.Fail(instanceError);
            }

            if (!AddIn.License.IsValid)
            {
                return ToolResult.Fail(BuildStatusText());
            }

            // The first cube key accepted by formState.Matches is used. A null Cubes map is
            // treated the same as no match.
            formState.Description = formState.Instance.Cubes == null ? null : formState.Instance.Cubes.Keys.FirstOrDefault(formState.Matches);
            if (formState.Description == null)
            {
                return ToolResult.Fail(Localization.Messages.aiT() + formState.ExpectedName + Localization.Messages.anj() + formState.Instance.Name + Localization.Messages.Io());
            }

            formState.Items = new List<string>();
            string statusMessage;
            if (!string.IsNullOrWhiteSpace(viewName))
            {
                // Several views may share the name. Only the first one found is used.
                IReadOnlyList<View> views = await new InstanceContext(formState.Instance).FindViewsByNameAsync(formState.Description, viewName.Trim());
                if (views.Count == 0)
                {
                    return ToolResult.Fail(Localization.Messages.aKY() + viewName + Localization.Messages.anK() + formState.Description + Localization.Messages.Io());
                }

                ViewQuery viewQuery = await MdxFormBuilder.FromViewAsync(formState.Instance, formState.Description, views[0]);
                formState.Key = viewQuery.Mdx;
                formState.Query = viewQuery.Query;
                formState.Items.AddRange(viewQuery.Aliases);
                statusMessage = Localization.Messages.anm() + views[0].Name;
            }
            else
            {
                BuildResult built = await LoadViewAsync(formState.Instance, formState.Description, spec);
                if (built.Result != null)
                {
                    return built.Result;
                }

                formState.Query = built.Query;
                // On the spec path the MDX text is always written from the built query, so Key and
                // Query stay consistent.
                formState.Key = MdxWriter.Write(formState.Query);
                formState.Items.AddRange(built.Aliases());
                statusMessage = Localization.Messages.anN();
            }

            if (string.IsNullOrWhiteSpace(formState.Key))
            {
                return ToolResult.Fail(Localization.Messages.aoC());
            }

            string reason = null;
            formState.Depth = 0;
            if (useParsedForm)
            {
                // The view path can leave Query null. The MDX is then parsed back into a query,
                // and Key is rewritten from the parsed form so both describe the same query.
                if (formState.Query == null)
                {
                    ParsedForm parsed = await MdxParser.ParseAsync(formState.Instance, formState.Key);
                    formState.Query = parsed.Query;
                    if (formState.Query == null)
                    {
                        reason = Localization.Messages.aoc() + parsed.RawReason + Localization.Messages.Io();
                    }
                    else
                    {
                        formState.Key = MdxWriter.Write(formState.Query);
                    }
                }

                if (formState.Query != null)
                {
                    // Depth stays 0 unless there is at least one header and none of them is empty.
                    // Otherwise reason records why the parsed form is not used, and this does not
                    // stop the build.
                    MdxHeader emptyHeader = formState.Query.Headers.FirstOrDefault(DelegateCache.Shared.IsElementEmpty);
                    if (formState.Query.Headers.Count == 0)
                    {
                        reason = Localization.Messages.aoD();
                    }
                    else if (emptyHeader != null)
                    {
                        reason = Localization.Messages.aod() + emptyHeader.Dimension + Localization.Messages.aoE();
                    }
                    else
                    {
                        formState.Depth = formState.Query.Headers.Count;
                    }
                }
            }

            // Keys longer than 32767 characters fail before the server is called. For example, a
            // 40000-character MDX is rejected with that limit quoted in the message.
            if (formState.Key.Length > 32767)
            {
                return ToolResult.Fail(Localization.Messages.aoe() + 32767.ToString() + Localization.Messages.vJ());
            }

            MdxCheckResult checkResult = await MdxTm1.CheckAsync(formState.Instance, formState.Key);
            string shapeError = MdxTm1.ShapeError(checkResult);
            if (shapeError != null)
            {
                return ToolResult.Fail(shapeError);
            }

            // EndIndex adds the number of row-axis hierarchies to the column-axis cardinality. For
            // example, 2 row hierarchies and 12 columns give 14.
            formState.EndIndex = checkResult.Axis(1).Hierarchies.Count + (int)checkResult.Axis(0).Cardinality;
            formState.Arguments = new FormArguments();
            // Rendering runs through AfColumnHelper.OnMacro and reports an error string, or null
            // on success.
            string renderError = await AfColumnHelper.OnMacro<string>(formState.Render);
            if (renderError != null)
            {
                return ToolResult.Fail(renderError);
            }

            // If the render cannot be confirmed, Undo is run before failing so the sheet is not
            // left half written.
            if (!await AfColumnHelper.OnMacro<bool>(formState.IsRendered))
            {
                await AfColumnHelper.OnMacro<bool>(formState.Undo);
                return ToolResult.Fail(Localization.Messages.aoF());
            }

            var result = new JObject
            {
                [Localization.Messages.anS()] = Localization.Messages.vL() + formState.Arguments.Label + Localization.Messages.zW() + statusMessage,
                [Localization.Messages.hZ()] = formState.Arguments.ViewName,
                [Localization.Messages.aBb()] = formState.Arguments.Caption,
                [Localization.Messages.pE()] = formState.Instance.Name,
                [Localization.Messages.qc()] = formState.Description,
                [Localization.Messages.Vf()] = checkResult.Axis(0).Cardinality,
                [Localization.Messages.Uw()] = checkResult.Axis(1).Cardinality,
                [Localization.Messages.wF()] = formState.Depth > 0
            };
            // A null reason concatenates as empty. The notes field is added only when reason or
            // the validation message has text after trimming.
            string notes = (reason + GetValidationMessage(formState.Key, true)).Trim();
            if (notes.Length > 0)
            {
                result[Localization.Messages.aof()] = notes;
            }

            return ToolResult.Ok(result.ToString(Formatting.None));
        }

        /// <summary>
        /// Any exception while loading the hierarchy's elements counts as "not found". A null
        /// element array is treated as empty.
        /// </summary>
        private static async Task<bool> CheckFactorAsync(Instance targetInstance, MdxFactor factor, string elementName)
        {
            var matcher = new ElementMatcher();
            matcher.ElementName = elementName;
            try
            {
                Element[] elements = await targetInstance.GetHierarchyElements(factor.Dimension, factor.Hierarchy);
                return (elements ?? new Element[0]).Any(matcher.MatchesElement);
            }
            catch
            {
                return false;
            }
        }

        private static async Task<CheckOutcome> CreateContextAsync(bool requireQuery)
        {
            // The active selection is read inside a macro call. Every later failure stores its
            // message in Error on this same outcome and returns it, so callers test Error only.
            CheckOutcome currentSource = await AfColumnHelper.OnMacro<CheckOutcome>(DelegateCache.Shared.ReadActiveSelection);
            if (currentSource.Error != null)
            {
                return currentSource;
            }

            if (!AddIn.License.IsValid)
            {
                currentSource.Error = BuildStatusText();
                return currentSource;
            }

            currentSource.Instance = ResolveInstance(currentSource.FormRef.Instance, out string instanceError);
            if (currentSource.Instance == null)
            {
                currentSource.Error = instanceError;
                return currentSource;
            }

            // With requireQuery, a form whose kind is OtherFormula is refused before any parse is
            // attempted.
            if (requireQuery && currentSource.FormRef.Kind == MdxSourceKind.OtherFormula)
            {
                currentSource.Error = Localization.Messages.vN() + currentSource.FormRef.Id + Localization.Messages.aoG();
                return currentSource;
            }

            // Parsing always runs. Without requireQuery, a failed parse is kept in Parsed for the
            // caller and is not turned into an error.
            currentSource.Parsed = await MdxParser.ParseAsync(currentSource.Instance, currentSource.FormRef.Mdx);
            if (requireQuery && currentSource.Parsed.Query == null)
            {
                currentSource.Error = Localization.Messages.vL() + currentSource.FormRef.Id + Localization.Messages.aog() + currentSource.Parsed.RawReason + Localization.Messages.aoH();
            }

            return currentSource;
        }
    }
}
