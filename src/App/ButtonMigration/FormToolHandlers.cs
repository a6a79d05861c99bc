/*
 * Registers assistant tools that read the form on the active worksheet, change its query and write
 * the result back, plus tools that style a form or build a new one. The editing tools share one
 * pipeline. LoadContextAsync reads the sheet form and resolves its server connection, a tool body
 * edits a FormContext, and WriteQueryAsync checks the new query on the server, lists the column
 * tuples and redraws the block. Every Excel object access is wrapped in AfColumnHelper.OnMacro and
 * awaited, while server calls run between those callbacks. Text returned to the assistant passes
 * through CleanText, and a failing step ends the tool with ToolResult.Fail rather than an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Addin;
using Pelbedex.TM1.AI.Tools;
using Pelbedex.TM1.AI.Tools.MdxForm;
using Pelbedex.TM1.AI.Tools.Slice;
using ExcelDna.Integration;
using Localization;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Application = Microsoft.Office.Interop.Excel.Application;

namespace App.ButtonMigration
{
    /// <summary>
    /// Holds only static members. Its only shared state is the lazily built call sites in
    /// CallSiteCache; every tool call builds its own SliceContext, so nothing else carries over
    /// between calls.
    /// </summary>
    internal static class FormToolHandlers
    {
        /// <summary>
        /// Upper bound on the number of column tuples CrossProductAsync will list. For example,
        /// column sets of 10, 10 and 6 members give 600 tuples, which exceeds it, so the tool fails
        /// instead of writing a block.
        /// </summary>
        private const int MaxCrossProductRows = 500;

        /// <summary>
        /// JSON schema text for an object whose required elements property is an array of strings,
        /// with an optional dimension string.
        /// </summary>
        private const string ElementListSchema =
            "{\"type\":\"object\",\"required\":[\"elements\"],\"properties\":{\n" +
            "            \"elements\":{\"type\":\"array\",\"items\":{\"type\":\"string\"},\"description\":\"The user's words for the elements, one entry per element.\"},\n" +
            "            \"dimension\":{\"type\":\"string\"}}}";

        /// <summary>
        /// JSON schema text for a cell format object. Every property is optional, and border takes
        /// either a none value or a width and a colour in one string.
        /// </summary>
        private const string FormatSchema =
            "{\"type\":\"object\",\"properties\":{\n" +
            "            \"fill\":{\"type\":\"string\",\"description\":\"Background colour, or 'none'.\"},\n" +
            "            \"font_color\":{\"type\":\"string\"},\n" +
            "            \"bold\":{\"type\":\"boolean\"},\n" +
            "            \"italic\":{\"type\":\"boolean\"},\n" +
            "            \"font\":{\"type\":\"string\",\"description\":\"Font name, e.g. Calibri.\"},\n" +
            "            \"size\":{\"type\":\"number\",\"description\":\"Font size in points.\"},\n" +
            "            \"border\":{\"type\":\"string\",\"description\":\"'none', or an optional width (thin, medium, thick) and a colour: 'thin #1F7A3D'.\"}}}";

        /// <summary>
        /// Casts the Excel-DNA host object on every read; it is only read inside OnMacro callbacks.
        /// </summary>
        private static Application ExcelApp => (Application)ExcelDnaUtil.Application;

        /// <summary>
        /// Adds ten tools to the executor, all flagged to need confirmation and placed in one
        /// category; each handler takes the call and returns a Task of ToolResult. JObject.Parse
        /// runs here, at registration, so a malformed schema string throws before any tool is used.
        /// </summary>
        public static void RegisterSliceTools(SliceToolExecutor executor)
        {
            // The first two tools share one parameter schema and the same ApplyOptionsAsync body,
            // differing only in the boolean passed as its third argument. Two batch kinds map to
            // the same pair.
            executor.RegisterTool(new ToolDefinition
            {
                Name = Messages.te(),
                Description = Messages.tF(),
                Parameters = JObject.Parse(Messages.tf()),
                RequiresConfirmation = true,
                Category = Messages.Qy(),
                HumanLabel = Messages.tG()
            }, call => RunFormToolAsync(form => MdxFormTools.ApplyOptionsAsync(form, call.Arguments, true)));

            executor.RegisterTool(new ToolDefinition
            {
                Name = Messages.tg(),
                Description = Messages.tH(),
                Parameters = JObject.Parse(Messages.tf()),
                RequiresConfirmation = true,
                Category = Messages.Qy(),
                HumanLabel = Messages.th()
            }, call => RunFormToolAsync(form => MdxFormTools.ApplyOptionsAsync(form, call.Arguments, false)));

            // Filters get a copy of the arguments with one property removed, so the body never
            // sees that key and the executor's original object stays intact.
            executor.RegisterTool(new ToolDefinition
            {
                Name = Messages.rE(),
                Description = Messages.tI(),
                Parameters = JObject.Parse(Messages.ti()),
                RequiresConfirmation = true,
                Category = Messages.Qy(),
                HumanLabel = Messages.tJ()
            }, call => RunFormToolAsync(form => MdxFormTools.ApplyFiltersAsync(form, WithoutProperty(call.Arguments, Messages.aLT()))));

            // Title edits go through NormalizeTitleArguments, which rewrites one property value on
            // a deep copy before ApplyTitleAsync reads it.
            executor.RegisterTool(new ToolDefinition
            {
                Name = Messages.tj(),
                Description = Messages.tK(),
                Parameters = JObject.Parse(Messages.tk()),
                RequiresConfirmation = true,
                Category = Messages.Qy(),
                HumanLabel = Messages.tL()
            }, call => RunFormToolAsync(form => MdxFormTools.ApplyTitleAsync(form, NormalizeTitleArguments(call.Arguments))));

            // Layout edits are wrapped so that a layout change which flips the row flag keeps the
            // non-empty flags the form had before.
            executor.RegisterTool(new ToolDefinition
            {
                Name = Messages.tl(),
                Description = Messages.tM(),
                Parameters = JObject.Parse(Messages.tm()),
                RequiresConfirmation = true,
                Category = Messages.Qy(),
                HumanLabel = Messages.tN()
            }, call => RunFormToolAsync(form => ApplyLayoutKeepingNonEmptyAsync(form, call.Arguments)));

            // ApplyNonEmpty is synchronous, so its outcome is wrapped in a completed task to fit
            // the RunFormToolAsync signature.
            executor.RegisterTool(new ToolDefinition
            {
                Name = Messages.tn(),
                Description = Messages.tO(),
                Parameters = JObject.Parse(Messages.to()),
                RequiresConfirmation = true,
                Category = Messages.Qy(),
                HumanLabel = Messages.tP()
            }, call => RunFormToolAsync(form => Task.FromResult(ApplyNonEmpty(form, call.Arguments))));

            // The batch, slice, style and creation tools do not use RunFormToolAsync. They load
            // the form themselves or, for creation, work without an existing form.
            executor.RegisterTool(new ToolDefinition
            {
                Name = Messages.tp(),
                Description = Messages.tQ(),
                Parameters = JObject.Parse(Messages.tq()),
                RequiresConfirmation = true,
                Category = Messages.Qy(),
                HumanLabel = Messages.tR()
            }, call => BatchOperationsAsync(call.Arguments));

            executor.RegisterTool(new ToolDefinition
            {
                Name = Messages.tr(),
                Description = Messages.tS(),
                Parameters = JObject.Parse(Messages.ts()),
                RequiresConfirmation = true,
                Category = Messages.Qy(),
                HumanLabel = Messages.tT()
            }, call => CreateSliceAsync(call.Arguments));

            // The schema string is assembled here from a fixed head and tail with one fragment per
            // ExcelStyler.RegionKeys entry. The regions it lists therefore come from the same
            // collection ApplyStylesAsync checks against.
            executor.RegisterTool(new ToolDefinition
            {
                Name = Messages.tt(),
                Description = Messages.tU(),
                Parameters = JObject.Parse(Messages.tu() + string.Join(Messages.Dj(), ExcelStyler.RegionKeys.Select(key => Messages.bZ() + key + Messages.aNE())) + Messages.tV()),
                RequiresConfirmation = true,
                Category = Messages.Qy(),
                HumanLabel = Messages.tv()
            }, call => ApplyStylesAsync(call.Arguments));

            executor.RegisterTool(new ToolDefinition
            {
                Name = Messages.QX(),
                Description = Messages.tW(),
                Parameters = JObject.Parse(Messages.tw()),
                RequiresConfirmation = true,
                Category = Messages.Qy(),
                HumanLabel = Messages.tX()
            }, call => CreateFormAsync(call.Arguments));
        }

        /// <summary>
        /// Runs inside an OnMacro callback and turns the active worksheet into a SliceContext.
        /// Every failure, including exceptions from the Excel or builder calls, becomes
        /// ErrorMessage, and FormSpec may be left null.
        /// </summary>
        private static SliceContext ReadActiveForm()
        {
            SliceContext context = new SliceContext();
            try
            {
                Worksheet sheet = ExcelApp.ActiveSheet as Worksheet;
                if (sheet == null)
                {
                    context.ErrorMessage = Messages.wz();
                    return context;
                }

                if (WorksheetHelper.HasMdxForm(sheet))
                {
                    context.ErrorMessage = Messages.aNe();
                    return context;
                }

                // The selection context is prepared before GetActiveForm is read. The spec built
                // from that form is stored even when BuildReportRequest reports a reason.
                Pelbedex.TM1.AddIn.PrepareSelectionContext();
                Pelbedex.TM1.ActiveFormV2.ActiveForm form = Pelbedex.TM1.AddIn.GetActiveForm();
                context.FormSpec = ActiveFormMdxBuilder.BuildReportRequest(sheet, form, out string reason);
                // A reason from BuildReportRequest takes precedence. CheckReportLayout is
                // consulted only when that reason is null, and a null from it too leaves the
                // context usable.
                context.ErrorMessage = reason ?? ActiveFormMdxBuilder.CheckReportLayout(sheet, form, context.FormSpec);
            }
            catch (Exception ex)
            {
                // The exception text is appended to a fixed prefix, so Excel or builder failures
                // reach the assistant as ordinary errors.
                context.ErrorMessage = Messages.aNF() + ex.Message;
            }
            return context;
        }

        /// <summary>
        /// Builds the full context in a fixed order, each step needing the one before. It reads the
        /// sheet form, resolves the connection named by FormSpec.ColumnAxis, lists the dimensions
        /// of the cube named by FormSpec.TitleAxis, then refreshes headers. The first error skips
        /// the later steps and is left in ErrorMessage for the caller to return.
        /// </summary>
        private static async Task<SliceContext> LoadContextAsync()
        {
            // The sheet is read inside an OnMacro callback; the server steps after it run outside
            // any callback.
            SliceContext context = await AfColumnHelper.OnMacro<SliceContext>(ReadActiveForm);
            if (context.ErrorMessage != null)
            {
                return context;
            }

            // ResolveInstance reports failure by returning null and filling error, not by
            // throwing.
            context.Connection = MdxFormTools.ResolveInstance(context.FormSpec.ColumnAxis, out string error);
            if (context.Connection == null)
            {
                context.ErrorMessage = error;
                return context;
            }

            try
            {
                // WriteQueryAsync later compares these names with the query's axes, so this lookup
                // decides which dimensions every edit must cover.
                context.DimensionNames = context.Connection.CubeDimensions(context.FormSpec.TitleAxis);
            }
            catch (Exception ex)
            {
                context.ErrorMessage = Messages.anP() + context.FormSpec.TitleAxis + Messages.cd() + ex.Message;
            }

            if (context.ErrorMessage == null)
            {
                // Header refresh needs both the connection and an error-free context, so it is
                // skipped when the dimension lookup failed.
                await RefreshHeadersAsync(context);
            }

            return context;
        }

        /// <summary>
        /// Updates, in place, the header elements of FormSpec.Query whose binding names a target
        /// different from the current element. The query then reflects the binding before any edit
        /// is applied. Headers without a binding, with an empty target, or already equal to it
        /// ignoring case are left alone, and a target that cannot be resolved also leaves the
        /// header unchanged.
        /// </summary>
        private static async Task RefreshHeadersAsync(SliceContext context)
        {
            foreach (MdxHeader header in context.FormSpec.Query.Headers)
            {
                ElementBinding binding;
                if (!context.FormSpec.GetBindings().TryGetValue(header.Dimension, out binding) || string.IsNullOrEmpty(binding.Target) || string.Equals(binding.Target, header.Element, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Lookups run one header at a time, and each fetches the whole hierarchy, so a
                // form with many bound headers makes that many server calls.
                string name = await ResolveElementAsync(context.Connection, header.Dimension, header.Hierarchy, binding.Target, binding.Source);
                if (name != null)
                {
                    header.Element = name;
                }
            }
        }

        /// <summary>
        /// Maps a user-facing name to a real element name in three tiers. First an exact element
        /// name ignoring case, then the value of the named attribute, then a value of any
        /// attribute, which counts only when exactly one element matches. For example, if two
        /// elements carry the searched text in different attributes, the third tier finds two
        /// matches and returns null. Any exception, including a failed server call, also yields
        /// null.
        /// </summary>
        private static async Task<string> ResolveElementAsync(Pelbedex.TM1.API.Instance instance, string dimension, string hierarchy, string elementName, string attributeName)
        {
            try
            {
                Pelbedex.TM1.API.Element[] loaded = await instance.GetHierarchyElements(dimension, hierarchy);
                // A null array from the server is treated as empty, and null entries are dropped
                // so the lambdas below can dereference each element.
                List<Pelbedex.TM1.API.Element> elements = (loaded ?? new Pelbedex.TM1.API.Element[0]).Where(element => element != null).ToList();

                Pelbedex.TM1.API.Element exact = elements.FirstOrDefault(element => string.Equals(element.Name, elementName, StringComparison.OrdinalIgnoreCase));
                if (exact != null)
                {
                    return exact.Name;
                }

                // The attribute tier runs only when the binding names a source attribute;
                // otherwise the search goes straight to the any-attribute tier.
                if (!string.IsNullOrEmpty(attributeName))
                {
                    Pelbedex.TM1.API.Element byAttribute = elements.FirstOrDefault(element =>
                        element.Attributes != null && element.Attributes.TryGetValue(attributeName, out string value) && string.Equals(value, elementName, StringComparison.OrdinalIgnoreCase));
                    if (byAttribute != null)
                    {
                        return byAttribute.Name;
                    }
                }

                List<Pelbedex.TM1.API.Element> matches = elements.Where(element =>
                    element.Attributes != null && element.Attributes.Values.Any(value => string.Equals(value, elementName, StringComparison.OrdinalIgnoreCase))).ToList();
                // Ambiguous matches in this last tier are refused rather than guessed.
                return matches.Count == 1 ? matches[0].Name : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Runs after an edit, on the cloned state. For each header of the new query whose element
        /// changed from the current form and whose binding has an alias, it asks the server whether
        /// that alias set still contains the new element. Only a definite false clears the alias,
        /// keeping the binding's source, and adds a line to the report. Returns the lines joined
        /// with a leading separator, or Messages.Z() when none changed.
        /// </summary>
        private static async Task<string> CorrectHeadersAsync(SliceContext context, MdxQuery query, SliceState spec)
        {
            List<string> corrections = new List<string>();
            foreach (MdxHeader header in query.Headers)
            {
                MdxHeader current = context.FormSpec.Query.Headers.FirstOrDefault(existing => string.Equals(existing.Dimension, header.Dimension, StringComparison.OrdinalIgnoreCase));
                ElementBinding binding;
                // Operator precedence matters here: the && pair is evaluated first. The header is
                // skipped when it is unchanged from the current form, or has no binding, or its
                // binding has no alias.
                if (current != null && string.Equals(current.Element, header.Element, StringComparison.OrdinalIgnoreCase) || !spec.GetBindings().TryGetValue(header.Dimension, out binding) || string.IsNullOrEmpty(binding.Alias))
                {
                    continue;
                }

                // Asks whether the alias set, built for the header's dimension and hierarchy,
                // contains the new element's member. The answer may be true, false or null, and
                // null leaves the binding as it is.
                bool? contains = await MdxTm1.SetContainsAsync(context.Connection,
                    SliceState.BuildHierarchyMember(header.Dimension, header.Hierarchy, binding.Alias), MdxText.Member(header.Dimension, header.Hierarchy, header.Element));
                if (contains == false)
                {
                    // A new binding object is stored, so the alias is dropped while the source
                    // attribute is carried over.
                    spec.GetBindings()[header.Dimension] = new ElementBinding { Alias = Messages.Z(), Source = binding.Source };
                    corrections.Add(header.Element + Messages.anC() + binding.Alias + Messages.anc() + header.Dimension + Messages.anD());
                }
            }

            return corrections.Count > 0 ? Messages.du() + string.Join(Messages.du(), corrections) : Messages.Z();
        }

        /// <summary>
        /// Only the connection and the form's query are set here; CheckResult is left as the new
        /// FormContext has it.
        /// </summary>
        private static MdxFormTools.FormContext CreateFormContext(SliceContext context)
        {
            MdxFormTools.FormContext formContext = new MdxFormTools.FormContext();
            formContext.Instance = context.Connection;
            formContext.Query = context.FormSpec.Query;
            return formContext;
        }

        /// <summary>
        /// Shared runner for single-edit tools, whose body reports one of three outcomes. A
        /// non-null Result ends the tool with that result, cleaned. Succeeded means the form
        /// already matched, so only the message is returned and nothing is written. Otherwise the
        /// edited formContext.Query is written back through WriteQueryAsync, with the body's
        /// message as the summary.
        /// </summary>
        private static async Task<ToolResult> RunFormToolAsync(Func<MdxFormTools.FormContext, Task<MdxFormTools.ActionOutcome>> body)
        {
            SliceContext context = await LoadContextAsync();
            if (context.ErrorMessage != null)
            {
                return ToolResult.Fail(context.ErrorMessage);
            }

            // The body may replace formContext.Query with a new object, so WriteQueryAsync is
            // given formContext.Query after the call, not context.FormSpec.Query.
            MdxFormTools.FormContext formContext = CreateFormContext(context);
            MdxFormTools.ActionOutcome outcome = await body(formContext);
            if (outcome.Result != null)
            {
                return CleanResult(outcome.Result);
            }

            if (outcome.Succeeded)
            {
                return ToolResult.Ok(CleanText(outcome.Message));
            }

            return await WriteQueryAsync(context, formContext.Query, CleanText(outcome.Message));
        }

        /// <summary>
        /// Applies a list of edits to one in-memory query and writes at most once, at the end. The
        /// arguments must hold a non-empty array of objects; any other element type fails the whole
        /// call before the form is read.
        /// </summary>
        private static async Task<ToolResult> BatchOperationsAsync(JObject arguments)
        {
            JArray operationArray = arguments[Messages.aNT()] as JArray;
            if (operationArray == null || operationArray.Count == 0)
            {
                return ToolResult.Fail(Messages.aNt());
            }

            List<JObject> operations = operationArray.OfType<JObject>().ToList();
            // OfType drops non-object entries, so a count mismatch means at least one operation
            // was not an object.
            if (operations.Count != operationArray.Count)
            {
                return ToolResult.Fail(Messages.aNU());
            }

            // The form is loaded once, so every operation sees the query as the operations before
            // it left it.
            SliceContext context = await LoadContextAsync();
            if (context.ErrorMessage != null)
            {
                return ToolResult.Fail(context.ErrorMessage);
            }

            MdxFormTools.FormContext formContext = CreateFormContext(context);
            List<string> changes = new List<string>();
            List<string> unchanged = new List<string>();
            for (int index = 0; index < operations.Count; index++)
            {
                JObject operation = operations[index];
                // A missing kind is replaced by Messages.Z() before trimming, so the comparison
                // chain below never sees null.
                string kind = ((string)operation[Messages.ST()] ?? Messages.Z()).Trim().ToLowerInvariant();

                MdxFormTools.ActionOutcome outcome;
                if (kind == Messages.aNu())
                {
                    outcome = await MdxFormTools.ApplyOptionsAsync(formContext, operation, true);
                }
                else if (kind == Messages.aNV())
                {
                    outcome = await MdxFormTools.ApplyOptionsAsync(formContext, operation, false);
                }
                else if (kind == Messages.aNv())
                {
                    outcome = await MdxFormTools.ApplyFiltersAsync(formContext, WithoutProperty(operation, Messages.aLT()));
                }
                else if (kind == Messages.aNW())
                {
                    outcome = await MdxFormTools.ApplyTitleAsync(formContext, NormalizeTitleArguments(operation));
                }
                else if (kind == Messages.aNw())
                {
                    outcome = await ApplyLayoutKeepingNonEmptyAsync(formContext, operation);
                }
                else if (kind == Messages.aNX())
                {
                    outcome = ApplyNonEmpty(formContext, operation);
                }
                else
                {
                    // An unknown kind becomes a failed Result, so it takes the same early-exit
                    // path as a tool error, with the raw kind quoted in the message.
                    outcome = new MdxFormTools.ActionOutcome { Result = ToolResult.Fail(Messages.aNx() + (string)operation[Messages.ST()] + Messages.aNY()) };
                }

                // The first operation that produces a Result ends the batch at once. Earlier edits
                // held only in formContext are discarded and nothing is written, whether that
                // Result succeeded or failed. The prefix gives the 1-based position, so the third
                // operation reads as 3, and a failure after the first operation adds the note from
                // Messages.anA().
                if (outcome.Result != null)
                {
                    string prefix = Messages.aNy() + (index + 1).ToString() + Messages.KQ() + kind + Messages.aNZ();
                    ToolResult cleaned = CleanResult(outcome.Result);
                    return cleaned.Success
                        ? ToolResult.Ok(prefix + cleaned.Content + Messages.ana())
                        : ToolResult.Fail(prefix + cleaned.Error + Messages.aNz() + (index > 0 ? Messages.anA() : Messages.Z()) + Messages.Io());
                }

                (outcome.Succeeded ? unchanged : changes).Add(CleanText(outcome.Message));
            }

            // An unchanged query reference is taken to mean there is nothing to write.
            // ApplyNonEmpty, for instance, replaces formContext.Query only when a flag actually
            // changes.
            if (ReferenceEquals(formContext.Query, context.FormSpec.Query))
            {
                return ToolResult.Ok(Messages.anB() + context.FormSpec.RowAxis + Messages.aDK() + string.Join(Messages.du(), unchanged));
            }

            // The changed messages come first, then the unchanged ones after the separator from
            // Messages.anb(), but only when there are any.
            string summary = string.Join(Messages.du(), changes) + (unchanged.Count > 0 ? Messages.anb() + string.Join(Messages.du(), unchanged) : Messages.Z());
            return await WriteQueryAsync(context, formContext.Query, summary);
        }

        /// <summary>
        /// Runs ApplyLayoutAsync, and when the layout produced an edit to be written (no Result,
        /// not Succeeded) that flipped NonEmptyRows, restores both non-empty flags to their earlier
        /// values. Only the row flag is compared, but both flags are restored together. A layout
        /// edit that flips the row flag therefore leaves both flags as they were.
        /// </summary>
        private static async Task<MdxFormTools.ActionOutcome> ApplyLayoutKeepingNonEmptyAsync(MdxFormTools.FormContext formContext, JObject arguments)
        {
            // The flags are read before the call because formContext.Query may point to a
            // different object afterwards; the restore writes to that new query.
            bool heldRows = formContext.Query.NonEmptyRows;
            bool heldColumns = formContext.Query.NonEmptyColumns;
            MdxFormTools.ActionOutcome outcome = await MdxFormTools.ApplyLayoutAsync(formContext, arguments);
            if (outcome.Result == null && !outcome.Succeeded && formContext.Query.NonEmptyRows != heldRows)
            {
                formContext.Query.NonEmptyRows = heldRows;
                formContext.Query.NonEmptyColumns = heldColumns;
            }

            return outcome;
        }

        /// <summary>
        /// Reads two optional booleans, and at least one must be present or the call fails with a
        /// Result. If every supplied value already matches the query, the outcome is Succeeded and
        /// the query object is left as it is. Otherwise a clone gets the new flags, so the query
        /// object the context started with is not mutated and the batch's reference check still
        /// works.
        /// </summary>
        private static MdxFormTools.ActionOutcome ApplyNonEmpty(MdxFormTools.FormContext formContext, JObject arguments)
        {
            bool? rows = MdxFormTools.ToNullableBool(arguments[Messages.tx()]);
            bool? columns = MdxFormTools.ToNullableBool(arguments[Messages.tY()]);
            if (!rows.HasValue && !columns.HasValue)
            {
                return new MdxFormTools.ActionOutcome { Result = ToolResult.Fail(Messages.ty()) };
            }

            MdxQuery query = formContext.Query;
            // For example, with rows true, columns absent and NonEmptyRows already true, changed
            // is false. With columns false while NonEmptyColumns is true, changed is true.
            bool changed = rows.HasValue && rows.Value != query.NonEmptyRows || columns.HasValue && columns.Value != query.NonEmptyColumns;
            List<string> parts = new List<string>();
            if (rows.HasValue)
            {
                parts.Add(rows.Value ? Messages.tz() : Messages.tZ());
            }
            if (columns.HasValue)
            {
                parts.Add(columns.Value ? Messages.Ua() : Messages.UA());
            }

            // The summary lists only the flags that were supplied, rows before columns.
            string summary = string.Join(Messages.CX(), parts) + Messages.Io();
            if (!changed)
            {
                return new MdxFormTools.ActionOutcome { Succeeded = true, Message = Messages.UB() + summary };
            }

            MdxQuery updated = query.Clone();
            if (rows.HasValue)
            {
                updated.NonEmptyRows = rows.Value;
            }
            if (columns.HasValue)
            {
                updated.NonEmptyColumns = columns.Value;
            }

            formContext.Query = updated;
            // Clearing CheckResult drops any earlier check of the old query, since that check no
            // longer describes formContext.Query.
            formContext.CheckResult = null;
            // Only the first character of the summary is upper-cased; the rest stays as built.
            return new MdxFormTools.ActionOutcome { Message = char.ToUpperInvariant(summary[0]).ToString() + summary.Substring(1) };
        }

        /// <summary>
        /// Validates an edited query and redraws the form, with checks ordered so that nothing
        /// touches the sheet until all pass. Every cube dimension must appear on rows, columns or
        /// headers. A form whose IsDirty is false may not switch on non-empty columns, nor change
        /// its columns unless IsActive. The server check must then report no shape error.
        /// </summary>
        private static async Task<ToolResult> WriteQueryAsync(SliceContext context, MdxQuery query, string summary)
        {
            SliceState current = context.FormSpec;
            // Builds a case-insensitive set of the dimensions on any axis. For example, a cube
            // with Year, Region and Measure whose query puts Year on rows and Measure on columns,
            // with no Region header, fails here and lists Region.
            HashSet<string> usedDimensions = new HashSet<string>(
                query.Rows.Concat(query.Columns).Select(factor => factor.Dimension).Concat(query.Headers.Select(header => header.Dimension)),
                StringComparer.OrdinalIgnoreCase);
            List<string> missing = context.DimensionNames.Where(name => !usedDimensions.Contains(name)).ToList();
            if (missing.Count > 0)
            {
                return ToolResult.Fail(Messages.aNN() + string.Join(Messages.CX(), missing) + Messages.aNn());
            }

            // Forms with IsDirty false cannot take non-empty columns, and the request is refused
            // before the server is asked.
            if (!current.IsDirty && query.NonEmptyColumns)
            {
                return ToolResult.Fail(Messages.sl() + current.RowAxis + Messages.aNO());
            }

            // Computed once and reused for both the IsActive rule and the tuple choice below.
            bool columnsChanged = ColumnsChanged(current.Query, query);
            if (!current.IsDirty && columnsChanged && !current.IsActive)
            {
                return ToolResult.Fail(Messages.aNo() + current.RowAxis + Messages.aNP());
            }

            // The query is written out as text and checked on the server; ShapeError returns null
            // when the result's shape is acceptable.
            MdxCheckResult check = await MdxTm1.CheckAsync(context.Connection, MdxWriter.Write(query));
            string shapeError = MdxTm1.ShapeError(check);
            if (shapeError != null)
            {
                return ToolResult.Fail(CleanText(shapeError) + Messages.aNp());
            }

            // For forms with IsDirty false, the column tuples are written to the sheet. They are
            // reused from the form when the columns did not change and recomputed from the new
            // sets otherwise. Forms with IsDirty true leave this null and take their width from
            // the server check.
            List<string[]> crossProductRows = null;
            if (!current.IsDirty)
            {
                if (!columnsChanged)
                {
                    crossProductRows = current.GetPathRows();
                }
                else
                {
                    crossProductRows = await CrossProductAsync(context.Connection, query.Columns);
                    if (crossProductRows == null)
                    {
                        // CrossProductAsync returns null both when the product exceeds
                        // MaxCrossProductRows and when a set cannot be listed, so this one message
                        // covers both cases.
                        return ToolResult.Fail(Messages.aNQ() + MaxCrossProductRows.ToString() + Messages.aNq());
                    }
                }
            }

            // The row count comes from axis 1's cardinality. The column count comes from axis 0
            // for IsDirty forms and from the tuple count otherwise, so 4 tuples give 4 columns
            // whatever axis 0 reports.
            long axisOneCardinality = check.Axis(1).Cardinality;
            long columnCount = current.IsDirty ? check.Axis(0).Cardinality : crossProductRows.Count;
            // Header corrections are applied to the clone and appended to the summary before the
            // sheet is written, so the stored state and the message agree.
            SliceState updated = current.CloneWithQuery(query);
            summary += await CorrectHeadersAsync(context, query, updated);

            // A one-slot array carries the written range out of the callback for the layout and
            // cache steps that follow.
            SheetData[] writtenRanges = new SheetData[1];
            string error = await AfColumnHelper.OnMacro<string>(() =>
            {
                // RefreshMdxForm receives both the old and new state and the tuple list. When it
                // asks for a rebuild, MdxFormSink.Rebuild runs in the same callback before the
                // error is returned.
                string refreshError = WorksheetHelper.RefreshMdxForm(ExcelApp, current, updated, crossProductRows, context.DimensionNames, out SheetData written, out bool rebuild);
                writtenRanges[0] = written;
                if (rebuild)
                {
                    MdxFormSink.Rebuild(ExcelApp, current.CubeName, current.ViewName);
                }
                return refreshError;
            });
            if (error != null)
            {
                return ToolResult.Fail(error);
            }

            SheetData activeRange = writtenRanges[0];
            // Layout uses the range written above. If it returns false, that range is passed to
            // the other WorksheetHelper.A overload with true, and the tool fails.
            bool laidOut = await AfColumnHelper.OnMacro<bool>(() => WorksheetHelper.VerifyForm(ExcelApp, current.CubeName, current.ViewName, current.RowAxis, axisOneCardinality, columnCount, activeRange));
            if (!laidOut)
            {
                await AfColumnHelper.OnMacro<bool>(() =>
                {
                    WorksheetHelper.RestoreState(ExcelApp, writtenRanges[0], true);
                    return true;
                });
                return ToolResult.Fail(Messages.aNR());
            }

            // The final message is stored with the written range through FormulaCache.StoreEntry;
            // the returned text adds a suffix that is not stored.
            string resultMessage = Messages.aNr() + current.RowAxis + Messages.cd() + summary + Messages.aNS() + CleanText(MdxFormTools.DescribeQuery(query));
            await AfColumnHelper.OnMacro<bool>(() =>
            {
                FormulaCache.StoreEntry(ExcelApp, writtenRanges[0], resultMessage);
                return true;
            });
            return ToolResult.Ok(resultMessage + Messages.aNs());
        }

        /// <summary>
        /// Columns count as changed when the number of factors differs, when the dimensions at the
        /// same position differ ignoring case, or when SliceState.AreEquivalent rejects the two
        /// sets. The order of the factors therefore matters.
        /// </summary>
        private static bool ColumnsChanged(MdxQuery before, MdxQuery after)
        {
            if (before.Columns.Count != after.Columns.Count)
            {
                return true;
            }

            for (int index = 0; index < before.Columns.Count; index++)
            {
                if (!string.Equals(before.Columns[index].Dimension, after.Columns[index].Dimension, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (!SliceState.AreEquivalent(before.Columns[index].Set, after.Columns[index].Set))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Lists the members of each column factor and enumerates every combination, with the last
        /// factor varying fastest. Members come from the set text when MdxSetEditor.ListedElements
        /// can read them, otherwise from a server query. Returns null when a set is empty, cannot
        /// be listed or holds a null name, or when the product exceeds MaxCrossProductRows.
        /// </summary>
        private static async Task<List<string[]>> CrossProductAsync(Pelbedex.TM1.API.Instance instance, List<MdxFactor> factors)
        {
            List<List<string>> memberLists = new List<List<string>>();
            foreach (MdxFactor factor in factors)
            {
                List<string> members = MdxSetEditor.ListedElements(factor.Set) ?? await MdxTm1.GetSetMemberNamesAsync(instance, MdxText.Braced(factor.Set));
                if (members == null || members.Count == 0 || members.Any(member => member == null))
                {
                    return null;
                }

                memberLists.Add(members);
            }

            // The product is taken in long so that several large sets cannot overflow before the
            // limit check. Once it passes, it is at most 500 and fits the int loop below. With no
            // column factors the product is 1, giving a single row of length zero.
            long total = memberLists.Aggregate(1L, (product, list) => product * list.Count);
            if (total > MaxCrossProductRows)
            {
                return null;
            }

            List<string[]> rows = new List<string[]>();
            // Each index is decoded as a mixed-radix number. With lists [a, b] and [x, y, z],
            // total 6, index 4 gives position 1 = 4 % 3 = 1, so y, with remainder 1. Position 0 is
            // then 1 % 2 = 1, so b, and the row is [b, y].
            for (int index = 0; index < total; index++)
            {
                string[] row = new string[memberLists.Count];
                int remainder = index;
                for (int position = memberLists.Count - 1; position >= 0; position--)
                {
                    row[position] = memberLists[position][remainder % memberLists[position].Count];
                    remainder /= memberLists[position].Count;
                }
                rows.Add(row);
            }

            return rows;
        }

        /// <summary>
        /// Adds one or more slices to the active form. The requested count defaults to 1; integer
        /// and float tokens are accepted through JToken's int conversion, and anything below 1
        /// becomes 1. Other token types, such as a numeric string, are ignored and keep the
        /// default.
        /// </summary>
        private static async Task<ToolResult> CreateSliceAsync(JObject arguments)
        {
            int requestedRows = 1;
            JToken rowsToken = arguments[Messages.anv()];
            if (rowsToken != null && (rowsToken.Type == JTokenType.Integer || rowsToken.Type == JTokenType.Float))
            {
                requestedRows = Math.Max(1, (int)rowsToken);
            }

            SliceContext context = await LoadContextAsync();
            if (context.ErrorMessage != null)
            {
                return ToolResult.Fail(context.ErrorMessage);
            }

            SliceState spec = context.FormSpec;
            List<CacheEntry> labels = new List<CacheEntry>();
            // FormulaCache.RollbackSteps fills labels, whose count the reply reports, and returns
            // an error string or null. The last entry's Request range is then used for layout.
            string error = await AfColumnHelper.OnMacro<string>(() => FormulaCache.RollbackSteps(ExcelApp, spec.CubeName, spec.ViewName, spec.RowAxis, requestedRows, labels));
            if (error != null)
            {
                return ToolResult.Fail(error);
            }

            SheetData range = labels[labels.Count - 1].Request;
            // Layout is called with zero row and column counts and the last label's range.
            bool laidOut = await AfColumnHelper.OnMacro<bool>(() => WorksheetHelper.VerifyForm(ExcelApp, spec.CubeName, spec.ViewName, spec.RowAxis, 0L, 0L, range));
            // Only the first line of each entry's formula is shown, joined by Messages.anW().
            string labelText = string.Join(Messages.anW(), labels.Select(entry => FirstLine(entry.Formula)));
            string message = Messages.anw() + labels.Count.ToString() + Messages.anX() + (labels.Count > 1 ? Messages.anx() : Messages.Z()) + Messages.anY() + spec.RowAxis + Messages.any() + labelText;
            if (!laidOut)
            {
                return ToolResult.Fail(message + Messages.anZ());
            }

            // The form is read again after the slice so the reply can describe the updated query;
            // if that read fails, the description is left out.
            SliceContext refreshed = await LoadContextAsync();
            if (refreshed.ErrorMessage == null)
            {
                message = message + Messages.du() + CleanText(MdxFormTools.DescribeQuery(refreshed.FormSpec.Query));
            }

            // CountEntries is read last, in a macro callback, and only a positive count adds a
            // note to the reply.
            int existing = await AfColumnHelper.OnMacro<int>(() => FormulaCache.CountEntries(spec.CubeName, spec.ViewName, spec.RowAxis));
            return ToolResult.Ok(message + Messages.Ub() + (existing > 0 ? Messages.du() + existing.ToString() + Messages.anz() : Messages.Z()));
        }

        /// <summary>
        /// Resolves a map name to a style map in three steps. It lists the available pairs from the
        /// service URL, picks the pair matching the name, then loads that pair's map. Each failure
        /// returns an ErrorMessage, and the missing-name case lists every available key.
        /// </summary>
        private static async Task<AliasLoadResult> LoadAliasesAsync(string aliasName)
        {
            // The URL is null when AddIn.Settings is null, and that null is passed on to
            // LoadPairsAsync.
            string url = Pelbedex.TM1.AddIn.Settings != null ? Pelbedex.TM1.AddIn.Settings.UrlInUse : null;
            List<KeyValuePair<string, string>> pairs = await ExcelStyler.LoadPairsAsync(url);
            if (pairs == null)
            {
                return new AliasLoadResult { ErrorMessage = Messages.ans() + url + Messages.anT() };
            }

            KeyValuePair<string, string>? pair = ExcelStyler.FindPair(pairs, aliasName);
            if (!pair.HasValue)
            {
                return new AliasLoadResult
                {
                    ErrorMessage = Messages.ant() + aliasName + Messages.anU() + string.Join(Messages.CX(), pairs.Select(entry => entry.Key)) + Messages.anu()
                };
            }

            Dictionary<string, CellStyle> aliasMap = await ExcelStyler.LoadStyleMapAsync(url, pair.Value.Value);
            if (aliasMap == null)
            {
                return new AliasLoadResult { ErrorMessage = Messages.aNL() + pair.Value.Key + Messages.anV() };
            }

            // MapName takes the pair's key as the service spells it, not the caller's input.
            return new AliasLoadResult { MapName = pair.Value.Key, AliasMap = aliasMap };
        }

        /// <summary>
        /// Applies a named style map, explicit region styles, or both, to the active form. The
        /// styles argument may be an object or a JSON string holding one; a string that does not
        /// parse fails, and any other token type is ignored. Regions are trimmed and lower-cased,
        /// must be in ExcelStyler.RegionKeys and need an object definition. A region repeated after
        /// that normalising keeps its later definition.
        /// </summary>
        private static async Task<ToolResult> ApplyStylesAsync(JObject arguments)
        {
            string aliasName = ((string)arguments[Messages.aOA()] ?? Messages.Z()).Trim();
            Dictionary<string, CellStyle> regionStyles = new Dictionary<string, CellStyle>(StringComparer.OrdinalIgnoreCase);
            JObject styles = arguments[Messages.aOa()] as JObject;
            if (styles == null && arguments[Messages.aOa()] != null && arguments[Messages.aOa()].Type == JTokenType.String)
            {
                try
                {
                    styles = JObject.Parse((string)arguments[Messages.aOa()]);
                }
                catch
                {
                    return ToolResult.Fail(Messages.aOB());
                }
            }

            // All input is validated before the style service or the sheet is touched, so a bad
            // region never leaves the sheet partly styled.
            foreach (JProperty property in styles == null ? Enumerable.Empty<JProperty>() : styles.Properties())
            {
                string region = property.Name.Trim().ToLowerInvariant();
                if (!ExcelStyler.RegionKeys.Contains(region))
                {
                    // An unknown region fails the whole call and lists the accepted keys.
                    return ToolResult.Fail(Messages.aOb() + property.Name + Messages.aOC() + string.Join(Messages.CX(), ExcelStyler.RegionKeys) + Messages.aOc());
                }

                JObject definition = property.Value as JObject;
                if (definition == null)
                {
                    return ToolResult.Fail(Messages.aOD() + region + Messages.aOd());
                }

                // ParseCellStyle signals failure with null and a reason, which is passed on in the
                // error.
                CellStyle style = ExcelStyler.ParseCellStyle(definition, out string reason);
                if (style == null)
                {
                    return ToolResult.Fail(Messages.aOD() + region + Messages.em() + reason + Messages.aNp());
                }

                regionStyles[region] = style;
            }

            // At least one of a map name or a region style is required.
            if (aliasName == Messages.Z() && regionStyles.Count == 0)
            {
                return ToolResult.Fail(Messages.aOE());
            }

            AliasLoadResult aliases = null;
            if (aliasName != Messages.Z())
            {
                // The style map is fetched before the form is loaded, so a service failure ends
                // the tool before the sheet is read.
                aliases = await LoadAliasesAsync(aliasName);
                if (aliases.ErrorMessage != null)
                {
                    return ToolResult.Fail(aliases.ErrorMessage + Messages.aNp());
                }
            }

            SliceContext context = await LoadContextAsync();
            if (context.ErrorMessage != null)
            {
                return ToolResult.Fail(context.ErrorMessage);
            }

            SliceState spec = context.FormSpec;
            string error = await AfColumnHelper.OnMacro<string>(() =>
            {
                Worksheet sheet = WorksheetHelper.GetWorksheet(ExcelApp, spec.CubeName, spec.ViewName);
                // A non-null marker means the sheet is protected. It is returned as the error and
                // nothing is styled.
                string protection = WorksheetHelper.GetProtectedSheetMarker(sheet);
                if (protection != null)
                {
                    return protection;
                }

                try
                {
                    // Forms with IsDirty true have no tuple list, so zero is passed as the tuple
                    // count.
                    GridMetrics grid = GridMetrics.Create(spec, spec.RowOffset, spec.RowLimit, spec.IsDirty ? 0 : spec.GetPathRows().Count);
                    if (aliases != null)
                    {
                        // The named map is applied first and the region styles after it, on the
                        // same grid.
                        ExcelStyler.ApplyStyles(sheet, grid, aliases.AliasMap);
                    }
                    if (regionStyles.Count > 0)
                    {
                        ExcelStyler.ApplyDefaultStyles(sheet, grid, regionStyles);
                    }
                }
                catch (Exception ex)
                {
                    return Messages.aNf() + spec.RowAxis + Messages.cd() + ex.Message;
                }

                // Rebuild runs after styling and before autofit. Autofit gets a freshly created
                // grid, and its failures are ignored so that a failed autofit does not fail the
                // tool once styles are in place.
                MdxFormSink.Rebuild(ExcelApp, spec.CubeName, spec.ViewName);
                try
                {
                    ExcelStyler.AutoFitColumns(sheet, GridMetrics.Create(spec, spec.RowOffset, spec.RowLimit, spec.IsDirty ? 0 : spec.GetPathRows().Count));
                }
                catch
                {
                }
                return null;
            });
            if (error != null)
            {
                return ToolResult.Fail(error);
            }

            List<string> applied = new List<string>();
            if (aliases != null)
            {
                applied.Add(Messages.aNL() + aliases.MapName);
            }
            if (regionStyles.Count > 0)
            {
                applied.Add(Messages.aOe() + string.Join(Messages.CX(), regionStyles.Keys));
            }

            return ToolResult.Ok(Messages.alP() + string.Join(Messages.aOF(), applied) + Messages.aOf() + spec.RowAxis + Messages.aOG());
        }

        /// <summary>
        /// Builds a new form from either a saved view or a layout object, never both. Checks run in
        /// this order: cube name present, exactly one of view and layout, each of mode and sheet
        /// mode one of two allowed values, style map loadable, server resolvable, cube found. The
        /// query is then completed, checked on the server and written to the sheet inside one
        /// callback that undoes its own changes on error.
        /// </summary>
        private static async Task<ToolResult> CreateFormAsync(JObject arguments)
        {
            string cubeName = (string)arguments[Messages.qc()];
            string viewName = (string)arguments[Messages.hg()];
            // The layout argument may come as a JSON object or as a string holding one; a string
            // that does not parse fails the call.
            JObject layout = arguments[Messages.@and()] as JObject;
            if (layout == null && arguments[Messages.@and()] != null && arguments[Messages.@and()].Type == JTokenType.String)
            {
                try
                {
                    layout = JObject.Parse((string)arguments[Messages.@and()]);
                }
                catch
                {
                    return ToolResult.Fail(Messages.anE());
                }
            }

            // A missing mode or sheet mode takes the default from Messages.ane() or
            // Messages.anf(), the same values that the checks below accept.
            string mode = ((string)arguments[Messages.U()] ?? Messages.ane()).Trim().ToLowerInvariant();
            string sheetMode = ((string)arguments[Messages.anF()] ?? Messages.anf()).Trim().ToLowerInvariant();

            if (string.IsNullOrWhiteSpace(cubeName))
            {
                return ToolResult.Fail(Messages.anG());
            }
            if (string.IsNullOrWhiteSpace(viewName) && layout == null)
            {
                return ToolResult.Fail(Messages.ang());
            }
            if (!string.IsNullOrWhiteSpace(viewName) && layout != null)
            {
                return ToolResult.Fail(Messages.anH());
            }
            if (mode != Messages.ane() && mode != Messages.aDl())
            {
                return ToolResult.Fail(Messages.anh());
            }
            if (sheetMode != Messages.anf() && sheetMode != Messages.aNg())
            {
                return ToolResult.Fail(Messages.anI());
            }

            AliasLoadResult aliases = null;
            // The style map is fetched before any server or sheet work, so a bad map name fails
            // early with its own suffix.
            string aliasName = ((string)arguments[Messages.ani()] ?? Messages.Z()).Trim();
            if (aliasName != Messages.Z())
            {
                aliases = await LoadAliasesAsync(aliasName);
                if (aliases.ErrorMessage != null)
                {
                    return ToolResult.Fail(aliases.ErrorMessage + Messages.anJ());
                }
            }

            Pelbedex.TM1.API.Instance instance = MdxFormTools.ResolveInstance((string)arguments[Messages.pE()], out string instanceError);
            if (instance == null)
            {
                return ToolResult.Fail(instanceError);
            }

            // The cube is matched ignoring case, and the server's spelling is used from here on; a
            // null Cubes collection counts as not found.
            string matchedCube = instance.Cubes == null ? null : instance.Cubes.Keys.FirstOrDefault(name => MdxFormTools.EqualsIgnoreCase(name, cubeName));
            if (matchedCube == null)
            {
                return ToolResult.Fail(Messages.aiT() + cubeName + Messages.anj() + instance.Name + Messages.Io());
            }

            List<string> aliasLines = new List<string>();
            MdxQuery query;
            string source;
            if (!string.IsNullOrWhiteSpace(viewName))
            {
                // Only the first view with the given name is used.
                IReadOnlyList<Pelbedex.TM1.API.View> views = await new InstanceContext(instance).FindViewsByNameAsync(matchedCube, viewName.Trim());
                if (views.Count == 0)
                {
                    return ToolResult.Fail(Messages.aKY() + viewName + Messages.anK() + matchedCube + Messages.Io());
                }

                // FromViewAsync may return a ready query or only query text. The text is parsed as
                // a fallback, and a parse failure reports the parser's raw reason.
                ViewQuery viewQuery = await MdxFormBuilder.FromViewAsync(instance, matchedCube, views[0]);
                query = viewQuery.Query;
                if (query == null && !string.IsNullOrWhiteSpace(viewQuery.Mdx))
                {
                    ParsedForm parsed = await MdxParser.ParseAsync(instance, viewQuery.Mdx);
                    query = parsed.Query;
                    if (query == null)
                    {
                        return ToolResult.Fail(Messages.ank() + views[0].Name + Messages.anL() + parsed.RawReason + Messages.Io());
                    }
                }

                if (query == null)
                {
                    return ToolResult.Fail(Messages.anl() + views[0].Name + Messages.anM());
                }

                aliasLines.AddRange(viewQuery.Aliases);
                source = Messages.anm() + views[0].Name;
            }
            else
            {
                // The layout path returns either a ready Result, passed back cleaned, or a query
                // whose alias lines are collected as in the view path.
                MdxFormTools.BuildResult built = await MdxFormTools.LoadViewAsync(instance, matchedCube, layout);
                if (built.Result != null)
                {
                    return CleanResult(built.Result);
                }

                query = built.Query;
                aliasLines.AddRange(built.Aliases());
                source = Messages.anN();
            }

            // Queries with WITH clauses are refused.
            if (query.WithClauses.Count > 0)
            {
                return ToolResult.Fail(Messages.ann());
            }

            // Every header must carry an element; the first header without one is named in the
            // error.
            if (query.Headers.Any(header => string.IsNullOrEmpty(header.Element)))
            {
                return ToolResult.Fail(Messages.anO() + query.Headers.First(header => string.IsNullOrEmpty(header.Element)).Dimension + Messages.ano());
            }

            string[] dimensionNames;
            try
            {
                dimensionNames = instance.CubeDimensions(matchedCube);
            }
            catch (Exception ex)
            {
                return ToolResult.Fail(Messages.anP() + matchedCube + Messages.cd() + ex.Message);
            }

            // Each cube dimension missing from every axis becomes a header set to its default
            // member, with the hierarchy named like the dimension. This meets the all-dimensions
            // rule WriteQueryAsync applies to later edits. If no default member can be read,
            // including when the lookup throws, the tool fails and names that dimension.
            foreach (string dimension in dimensionNames)
            {
                if (query.Rows.Concat(query.Columns).Any(factor => MdxFormTools.EqualsIgnoreCase(factor.Dimension, dimension)) || query.Headers.Any(header => MdxFormTools.EqualsIgnoreCase(header.Dimension, dimension)))
                {
                    continue;
                }

                string defaultMember = null;
                try
                {
                    Pelbedex.TM1.API.Member member = await instance.GetDefaultHierarchyMember(dimension, dimension);
                    if (member != null)
                    {
                        defaultMember = member.Name;
                    }
                }
                catch
                {
                }

                if (string.IsNullOrEmpty(defaultMember))
                {
                    return ToolResult.Fail(Messages.anp() + dimension + Messages.anQ());
                }

                query.Headers.Add(new MdxHeader { Dimension = dimension, Hierarchy = dimension, Element = defaultMember });
            }

            // Outside direct mode, non-empty columns are switched off. This matches the
            // WriteQueryAsync rule that forms with IsDirty false cannot have them, and non-direct
            // forms are created with IsDirty false.
            bool directMode = mode == Messages.aDl();
            if (!directMode)
            {
                query.NonEmptyColumns = false;
            }

            // The completed query, with its default headers and flags, is checked on the server
            // before anything is drawn.
            MdxCheckResult check = await MdxTm1.CheckAsync(instance, MdxWriter.Write(query));
            string shapeError = MdxTm1.ShapeError(check);
            if (shapeError != null)
            {
                return ToolResult.Fail(CleanText(shapeError));
            }

            List<string[]> crossProductRows = null;
            // Only non-direct forms get a fixed list of column tuples, with the same count limit
            // as for edits.
            if (!directMode)
            {
                crossProductRows = await CrossProductAsync(instance, query.Columns);
                if (crossProductRows == null)
                {
                    return ToolResult.Fail(Messages.anq() + MaxCrossProductRows.ToString() + Messages.anR());
                }
            }

            // The new state matches what LoadContextAsync reads later: ColumnAxis holds the server
            // name for ResolveInstance, TitleAxis the cube for CubeDimensions, and IsDirty the
            // direct-mode flag.
            SliceState spec = new SliceState();
            spec.ColumnAxis = instance.Name;
            spec.TitleAxis = matchedCube;
            spec.IsDirty = directMode;
            spec.Query = query;
            foreach (MdxFactor factor in query.Rows.Concat(query.Columns))
            {
                AxisOptions options = spec.GetOption(factor.Dimension);
                // A set written as a call whose second argument is a quoted string provides the
                // caption.
                string caption = QuotedSetName(factor.Set);
                if (caption != null)
                {
                    options.Caption = caption;
                }

                // Alias lines are split on ':' and only three-part lines count. The first part
                // must match the factor's dimension ignoring case, and the third part becomes the
                // expression. For example, dim:x:expr for dimension dim sets Expression to expr,
                // while a four-part line is ignored.
                string[] aliasLine = aliasLines.Select(line => line.Split(':')).FirstOrDefault(parts => parts.Length == 3 && MdxFormTools.EqualsIgnoreCase(parts[0], factor.Dimension));
                if (aliasLine != null)
                {
                    options.Expression = aliasLine[2];
                }
            }

            GridMetrics grid = null;
            string sheetName = null;
            string workbookName = null;
            bool sheetCreated = false;
            // Everything that touches the workbook runs in one callback; the captured locals carry
            // grid, names and sheetCreated out for the layout and styling steps.
            string createError = await AfColumnHelper.OnMacro<string>(() =>
            {
                Application app = ExcelApp;
                Workbook workbook = app.ActiveWorkbook;
                if (workbook == null)
                {
                    return Messages.aNG();
                }

                Worksheet sheet;
                int row, column;
                // A new sheet is placed after the active one, named by MdxFormBuilder.SheetName
                // from the existing names, and the block anchors at row 10, column 2.
                if (sheetMode == Messages.aNg())
                {
                    List<string> names = new List<string>();
                    foreach (Worksheet existing in workbook.Worksheets)
                    {
                        names.Add(existing.Name);
                    }

                    object activeSheet = app.ActiveSheet;
                    // AddSheetAfter passes the anchor sheet as a named argument through late
                    // binding.
                    sheet = AddSheetAfter(workbook.Worksheets, activeSheet);
                    sheet.Name = MdxFormBuilder.SheetName(matchedCube, names);
                    sheetCreated = true;
                    row = 10;
                    column = 2;
                }
                else
                {
                    sheet = app.ActiveSheet as Worksheet;
                    Range cell = app.ActiveCell;
                    if (sheet == null || cell == null)
                    {
                        return Messages.aNh();
                    }

                    // On the active sheet the anchor is the active cell, pushed to at least row 10
                    // and column 2. A cell in row 3, column 1 anchors at row 10, column 2, while
                    // one in row 20, column 6 stays put.
                    row = Math.Max(cell.Row, 10);
                    column = Math.Max(cell.Column, 2);
                }

                try
                {
                    if (WorksheetHelper.HasMdxForm(sheet))
                    {
                        throw new InvalidOperationException(Messages.aNI());
                    }
                    if (sheet.ProtectContents)
                    {
                        throw new InvalidOperationException(Messages.aNi() + sheet.Name + Messages.aNJ());
                    }

                    // The form id is the next free one among the ids already present in the
                    // workbook.
                    spec.RowAxis = MdxFormBuilder.NextId(MdxFormLocator.WorkbookIds(workbook));
                    GridMetrics target = GridMetrics.Create(spec, row, column, crossProductRows != null ? crossProductRows.Count : 0);
                    // The corners of the area that must be empty are taken from the grid metrics
                    // for the new block.
                    object firstCell = sheet.Cells[target.Offset, target.Indent];
                    object lastCell = sheet.Cells[target.TotalWidth() + 1, target.MaxRowSpan()];
                    Range area = GetRange(sheet, firstCell, lastCell);
                    // CountA over the target area must be zero, so the block never overwrites
                    // existing content.
                    if (app.WorksheetFunction.CountA(area) > 0d)
                    {
                        throw new InvalidOperationException(Messages.aNj() + area.Address[false, false] + Messages.aNK());
                    }

                    grid = WorksheetHelper.CreateFormBlock(app, sheet, row, column, spec, crossProductRows, dimensionNames);
                    sheetName = sheet.Name;
                    workbookName = workbook.Name;
                    MdxFormSink.Rebuild(app, workbookName, sheetName);
                    return null;
                }
                catch (Exception ex)
                {
                    // After an error, cleanup deletes a sheet this call created or clears a block
                    // already drawn on an existing sheet. Errors during cleanup are swallowed so
                    // that the original message is returned.
                    try
                    {
                        if (sheetCreated)
                        {
                            MdxFormBuilder.DeleteSheet(sheet);
                        }
                        else if (grid != null)
                        {
                            WorksheetHelper.ClearFormBlock(app, sheet, grid, spec.RowAxis);
                        }
                    }
                    catch
                    {
                    }
                    return Messages.aNk() + ex.Message;
                }
            });
            if (createError != null)
            {
                return ToolResult.Fail(createError);
            }

            // The column count follows the same rule as in WriteQueryAsync: axis 0 cardinality in
            // direct mode, the tuple count otherwise.
            long columnCount = directMode ? check.Axis(0).Cardinality : crossProductRows.Count;
            bool laidOut = await AfColumnHelper.OnMacro<bool>(() => WorksheetHelper.VerifyForm(ExcelApp, workbookName, sheetName, spec.RowAxis, check.Axis(1).Cardinality, columnCount, (SheetData)null));
            // A failed layout undoes the creation the same way as the error path above, then fails
            // the tool.
            if (!laidOut)
            {
                await AfColumnHelper.OnMacro<bool>(() =>
                {
                    Worksheet sheet = WorksheetHelper.GetWorksheet(ExcelApp, workbookName, sheetName);
                    if (sheetCreated)
                    {
                        MdxFormBuilder.DeleteSheet(sheet);
                    }
                    else
                    {
                        WorksheetHelper.ClearFormBlock(ExcelApp, sheet, grid, spec.RowAxis);
                    }
                    return true;
                });
                return ToolResult.Fail(Messages.anr());
            }

            string aliasReport = null;
            // The named style map is applied only after layout succeeded, followed by a rebuild
            // and an autofit. An error here is reported in the reply and does not fail the created
            // form.
            if (aliases != null)
            {
                aliasReport = await AfColumnHelper.OnMacro<string>(() =>
                {
                    try
                    {
                        Worksheet sheet = WorksheetHelper.GetWorksheet(ExcelApp, workbookName, sheetName);
                        ExcelStyler.ApplyStyles(sheet, grid, aliases.AliasMap);
                        MdxFormSink.Rebuild(ExcelApp, workbookName, sheetName);
                        ExcelStyler.AutoFitColumns(sheet, grid);
                        return Messages.aNL() + aliases.MapName + Messages.aNl();
                    }
                    catch (Exception ex)
                    {
                        return Messages.aNM() + aliases.MapName + Messages.aNm() + ex.Message;
                    }
                });
            }

            // The reply is a compact JSON object. It holds the form id and source, the sheet, the
            // anchor address as a column letter plus row, the server, cube and mode, the column
            // and row counts, and the query description.
            JObject response = new JObject
            {
                [Messages.anS()] = Messages.sl() + spec.RowAxis + Messages.zW() + source,
                [Messages.hZ()] = sheetName,
                [Messages.aBb()] = WorksheetHelper.ColumnLetter(grid.Indent) + grid.Offset.ToString(),
                [Messages.pE()] = instance.Name,
                [Messages.qc()] = matchedCube,
                [Messages.U()] = directMode ? Messages.aDl() : Messages.ane(),
                [Messages.Vf()] = columnCount,
                [Messages.Uw()] = check.Axis(1).Cardinality,
                [Messages.@and()] = CleanText(MdxFormTools.DescribeQuery(query))
            };
            if (aliasReport != null)
            {
                response[Messages.ani()] = aliasReport;
            }

            return ToolResult.Ok(response.ToString(Formatting.None));
        }

        /// <summary>
        /// Adds a worksheet after the given sheet through late binding. The member named by
        /// Messages.tC() is invoked on the Sheets collection with the anchor passed as the named
        /// argument Messages.aNH(), and the result is converted explicitly to Worksheet. Both call
        /// sites are built on first use and reused from CallSiteCache.
        /// </summary>
        private static Worksheet AddSheetAfter(Sheets sheets, object after)
        {
            if (CallSiteCache.WorksheetConvertSite == null)
            {
                CallSiteCache.WorksheetConvertSite = CallSite<Func<CallSite, object, Worksheet>>.Create(
                    Binder.Convert(CSharpBinderFlags.ConvertExplicit, typeof(Worksheet), typeof(FormToolHandlers)));
            }

            if (CallSiteCache.SheetAddSite == null)
            {
                CallSiteCache.SheetAddSite = CallSite<Func<CallSite, Sheets, object, object>>.Create(
                    Binder.InvokeMember(CSharpBinderFlags.None, Messages.tC(), null, typeof(FormToolHandlers), new[]
                    {
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.NamedArgument, Messages.aNH())
                    }));
            }

            object added = CallSiteCache.SheetAddSite.Target(CallSiteCache.SheetAddSite, sheets, after);
            return CallSiteCache.WorksheetConvertSite.Target(CallSiteCache.WorksheetConvertSite, added);
        }

        /// <summary>
        /// Builds a Range spanning two cell objects through late binding. It reads the indexed
        /// member named by Messages.cL() from the worksheet, indexes it with the two cells, then
        /// converts the result to Range. The three call sites are created on first use and cached.
        /// </summary>
        private static Range GetRange(Worksheet sheet, object firstCell, object lastCell)
        {
            if (CallSiteCache.RangeConvertSite == null)
            {
                CallSiteCache.RangeConvertSite = CallSite<Func<CallSite, object, Range>>.Create(
                    Binder.Convert(CSharpBinderFlags.None, typeof(Range), typeof(FormToolHandlers)));
            }

            if (CallSiteCache.CellIndexSite == null)
            {
                CallSiteCache.CellIndexSite = CallSite<Func<CallSite, object, object, object, object>>.Create(
                    Binder.GetIndex(CSharpBinderFlags.None, typeof(FormToolHandlers), new[]
                    {
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
                    }));
            }

            if (CallSiteCache.WorksheetCellsSite == null)
            {
                CallSiteCache.WorksheetCellsSite = CallSite<Func<CallSite, Worksheet, object>>.Create(
                    Binder.GetMember(CSharpBinderFlags.ResultIndexed, Messages.cL(), typeof(FormToolHandlers), new[]
                    {
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null)
                    }));
            }

            object member = CallSiteCache.WorksheetCellsSite.Target(CallSiteCache.WorksheetCellsSite, sheet);
            object indexed = CallSiteCache.CellIndexSite.Target(CallSiteCache.CellIndexSite, member, firstCell, lastCell);
            return CallSiteCache.RangeConvertSite.Target(CallSiteCache.RangeConvertSite, indexed);
        }

        /// <summary>
        /// Returns the text before the first Messages.Ub() marker, trimmed. Null input is treated
        /// as Messages.Z(), and text without the marker is returned whole, trimmed.
        /// </summary>
        private static string FirstLine(string value)
        {
            string text = value ?? Messages.Z();
            int index = text.IndexOf(Messages.Ub(), StringComparison.Ordinal);
            return (index >= 0 ? text.Substring(0, index) : text).Trim();
        }

        /// <summary>
        /// Extracts a caption from a set expression. Braces are stripped when MdxText.InsideBraces
        /// finds them, otherwise the raw text is trimmed, and the text must parse as a call named
        /// by Messages.UC() with at least two arguments. The second argument must start and end
        /// with a double quote; the quotes are removed and Messages.hU() is replaced by
        /// Messages.bZ(). Anything else returns null.
        /// </summary>
        private static string QuotedSetName(string set)
        {
            string inner = MdxText.InsideBraces(set);
            if (inner == null)
            {
                inner = (set ?? Messages.Z()).Trim();
            }

            List<string> callArguments = MdxText.CallArgs(inner, Messages.UC());
            if (callArguments == null || callArguments.Count < 2)
            {
                return null;
            }

            string quoted = callArguments[1].Trim();
            // Requiring at least two characters stops a lone quote from counting as both the
            // opening and the closing quote.
            if (quoted.Length < 2 || quoted[0] != '"' || quoted[quoted.Length - 1] != '"')
            {
                return null;
            }

            return quoted.Substring(1, quoted.Length - 2).Replace(Messages.hU(), Messages.bZ());
        }

        /// <summary>
        /// Applies a fixed chain of replacements. Each Replace sees the previous one's output, so
        /// the order matters when one replacement's result contains another's search text. Null or
        /// empty text is returned unchanged.
        /// </summary>
        private static string CleanText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            return text.Replace(Messages.Uc(), Messages.rE())
                .Replace(Messages.UD(), Messages.Ud())
                .Replace(Messages.UE(), Messages.Ue())
                .Replace(Messages.UF(), Messages.Uf())
                .Replace(Messages.UG(), Messages.Ug())
                .Replace(Messages.UH(), Messages.Uh())
                .Replace(Messages.UI(), Messages.Ui());
        }

        /// <summary>
        /// Null passes through. Otherwise a new result is built with only its error or content text
        /// cleaned, keeping success or failure.
        /// </summary>
        private static ToolResult CleanResult(ToolResult result)
        {
            if (result == null)
            {
                return null;
            }

            if (!result.Success)
            {
                return ToolResult.Fail(CleanText(result.Error));
            }

            return ToolResult.Ok(CleanText(result.Content));
        }

        /// <summary>
        /// Works on a deep copy, so the executor's arguments or a batch operation object are left
        /// unchanged. When the property named by Messages.UJ() equals Messages.Uj() ignoring case,
        /// it is replaced by Messages.UK().
        /// </summary>
        private static JObject NormalizeTitleArguments(JObject arguments)
        {
            JObject copy = (JObject)arguments.DeepClone();
            if (MdxFormTools.EqualsIgnoreCase((string)copy[Messages.UJ()], Messages.Uj()))
            {
                copy[Messages.UJ()] = Messages.UK();
            }

            return copy;
        }

        /// <summary>
        /// Returns a deep copy with one property removed; a name that is not present leaves the
        /// copy equal to the input.
        /// </summary>
        private static JObject WithoutProperty(JObject arguments, string name)
        {
            JObject copy = (JObject)arguments.DeepClone();
            copy.Remove(name);
            return copy;
        }

        /// <summary>
        /// Per-call state passed between LoadContextAsync, the edit bodies and WriteQueryAsync. A
        /// non-null ErrorMessage means the other fields may be unset and must not be used.
        /// </summary>
        private sealed class SliceContext
        {
            public SliceState FormSpec;
            public Pelbedex.TM1.API.Instance Connection;
            /// <summary>
            /// Cube dimension names, used by the completeness check in WriteQueryAsync.
            /// </summary>
            public string[] DimensionNames;
            public string ErrorMessage;
        }

        /// <summary>
        /// Result of LoadAliasesAsync: either an ErrorMessage, or a map name with its style map.
        /// </summary>
        private sealed class AliasLoadResult
        {
            public string MapName;
            public Dictionary<string, CellStyle> AliasMap;
            public string ErrorMessage;
        }

        /// <summary>
        /// Lazily created dynamic call sites shared by every call to AddSheetAfter and GetRange.
        /// </summary>
        private static class CallSiteCache
        {
            public static CallSite<Func<CallSite, Sheets, object, object>> SheetAddSite;

            public static CallSite<Func<CallSite, object, Worksheet>> WorksheetConvertSite;

            public static CallSite<Func<CallSite, Worksheet, object>> WorksheetCellsSite;

            public static CallSite<Func<CallSite, object, object, object, object>> CellIndexSite;

            public static CallSite<Func<CallSite, object, Range>> RangeConvertSite;
        }
    }
}
