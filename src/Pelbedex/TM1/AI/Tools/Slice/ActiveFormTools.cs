using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Pelbedex.TM1.AI.Tools.Excel;
using Pelbedex.TM1.ActiveFormV2;
using Pelbedex.TM1.API;
using ExcelDna.Integration;
using Newtonsoft.Json.Linq;
using Tuple = System.Tuple;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    using Excel = Microsoft.Office.Interop.Excel;
    /// <summary>
    /// LLM-facing tool that inserts an empty ActiveForm (a slice of a TM1 view
    /// on the given cube) at the user's current Excel selection.
    ///
    /// Resolution:
    ///   - cube:              the `cube` parameter when supplied; otherwise the
    ///                         cube of the AF# form under the active cell; otherwise
    ///                         a scan of every cube on the instance for the view.
    ///   - viewName:          required.
    ///   - activeFormId:      auto-increments AF1, AF2, AF3 ... based on AF#
    ///                         names already on the worksheet.
    ///   - position:          Excel.Application.ActiveCell.
    /// </summary>
    public static class ActiveFormTools
    {
        /// <summary>
        /// Outcome of cube + view resolution from user-supplied strings.
        /// </summary>
        public class ResolutionResult
        {
            public bool Success;
            public string ErrorCode;      // resolution.no_connection, resolution.empty_view, resolution.no_cube
            public string ErrorMessage;
            public string ResolvedCube;
            public View ResolvedView;
        }

        /// <summary>
        /// Excel state captured on the main thread before resolution.
        /// </summary>
        private class ActiveFormContext
        {
            public Excel.Range ActiveCell;
            public string WorkbookCubeHint;
            public HashSet<string> ExistingAfIds;
        }

        /// <summary>
        /// True when any row entry of the native view reports a virtual flag.
        /// Properties are probed by reflection; any failure yields false.
        /// </summary>
        public static bool HasVirtualConsolidationsOnRows(NativeView nativeView)
        {
            // A null view, a missing Rows property, a non-enumerable Rows value, or any exception
            // all yield false, never an error.
            if (nativeView == null)
            {
                return false;
            }

            try
            {
                PropertyInfo rowsProperty = nativeView.GetType().GetProperty("Rows");
                if (rowsProperty == null)
                {
                    return false;
                }

                IEnumerable rows = rowsProperty.GetValue(nativeView) as IEnumerable;
                if (rows == null)
                {
                    return false;
                }

                foreach (object row in rows)
                {
                    if (row == null) continue;

                    // The "IsVirtual" property is tried before "Virtual". Only a boxed true
                    // counts; a null flag or a non-bool flag is ignored.
                    PropertyInfo flagProperty = row.GetType().GetProperty("IsVirtual") ?? row.GetType().GetProperty("Virtual");
                    if (flagProperty != null)
                    {
                        object flag = flagProperty.GetValue(row);
                        if (flag is bool && (bool)flag)
                        {
                            return true;
                        }
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Capture the active cell, the AF# ids already named on its worksheet,
        /// and a cube hint for the form under the active cell.
        ///
        /// The cube hint comes from the registered ActiveForm whose AF# range
        /// covers the active cell's row; failing that, from the cube argument of
        /// an AFPRODUCT formula in the active cell.
        /// </summary>
        private static ActiveFormContext CaptureExcelState()
        {
            // This must run on Excel's main thread. The caller queues it as a macro for that
            // reason.
            Excel.Range activeCell = ExcelToolExecutor.GetExcelApplication().ActiveCell;
            if (activeCell == null)
            {
                // A null context tells the caller there is no active cell to insert at.
                return null;
            }

            Excel.Worksheet ws = activeCell.Worksheet;

            // Ids are compared case-insensitively, so "af2" on the sheet blocks "AF2" as a new id.
            var ccqIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string active = null;
            foreach (Excel.Name nm in ws.Names)
            {
                string name = nm.Name;
                int idx = name.IndexOf(Str.AFRangeNameIndicator);
                // Names without the AF indicator are skipped, and so are row-title names. What is
                // left is one name per form, and its suffix after the indicator is the AF id.
                if (idx < 0 || name.Contains(Str.RowTitles)) continue;
                string afId = name.Substring(idx + Str.AFRangeNameIndicator.Length);
                ccqIds.Add(afId);
                // Once a hint is found, the later names are still walked, but only to collect
                // their ids. The first form covering the row keeps the hint.
                if (active != null) continue;

                try
                {
                    // The sheet range is addressed from the indicator onward, so any prefix in the
                    // name (for example a sheet qualifier) is dropped.
                    Excel.Range r = ws.Range[name.Substring(idx)];
                    // Does the AF range cover the active cell's row?
                    if (activeCell.Row >= r.Row && activeCell.Row <= r.Row + r.Rows.Count - 1)
                    {
                        // Look up the registered ActiveForm and use its cube name.
                        dynamic workbookKey = "[" + ((dynamic)ws.Parent).Name + "]" + ws.Name;
                        ConcurrentDictionary<string, ConcurrentDictionary<string, ActiveForm>> forms = ActiveForm.ActiveForms;
                        ConcurrentDictionary<string, ActiveForm> wbForms = null;
                        if (forms != null) forms.TryGetValue(workbookKey, out wbForms);
                        ActiveForm ccq;
                        if (wbForms != null && wbForms.TryGetValue(afId, out ccq) && ccq != null && ccq.Cellset != null && ccq.Cellset.Cube != null)
                        {
                            active = ccq.Cellset.Cube.Name;
                        }
                    }
                }
                catch { /* best-effort — ignore names we can't probe */ }
            }

            // No registered form covers the active cell: fall back to the cube
            // argument of an AFPRODUCT formula in the active cell itself.
            if (active == null)
            {
                try
                {
                    string typedFormula = activeCell.Formula as string;
                    if (!string.IsNullOrEmpty(typedFormula))
                    {
                        var match = Regex.Match(typedFormula,
                            @"AFPRODUCT\s*\(\s*[^,]+,\s*(?:""(.*?)""|([^,\s]+)\s*,).*",
                            RegexOptions.IgnoreCase);
                        if (match.Success)
                        {
                            // When the cube is quoted, group 1 holds the name; otherwise group 2,
                            // the unquoted cube argument, is read.
                            active = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
                        }
                    }
                }
                catch { /* swallow — fallback is best-effort */ }
            }

            return new ActiveFormContext
            {
                ActiveCell = activeCell,
                WorkbookCubeHint = active,
                ExistingAfIds = ccqIds
            };
        }

        /// <summary>
        /// Resolve the cube + view to use for an ActiveForm slice.
        ///
        /// Cube resolution order:
        ///   1. If `cube` supplied → look the view up on that cube; its result is returned as-is.
        ///   2. Else if `activeCellCubeHint` supplied → look the view up on that cube; returned on success.
        ///   3. Else → scan every cube on the instance for the view; exactly one cube must have it.
        /// </summary>
        public static async Task<ResolutionResult> ResolveAsync(IInstanceContext instance, string cube, string viewName, string activeCellCubeHint)
        {
            if (instance == null)
                return new ResolutionResult { Success = false, ErrorCode = "resolution.no_connection", ErrorMessage = "Not connected to TM1." };

            if (string.IsNullOrWhiteSpace(viewName))
                return new ResolutionResult { Success = false, ErrorCode = "resolution.empty_view", ErrorMessage = "View name required." };

            if (!string.IsNullOrEmpty(cube))
            {
                // An explicit cube is final: a miss on it is returned as-is, with no fallback to
                // the hint or the scan.
                return await ResolveViewInCubeAsync(instance, cube, viewName);
            }

            if (!string.IsNullOrEmpty(activeCellCubeHint))
            {
                var hintMatch = await ResolveViewInCubeAsync(instance, activeCellCubeHint, viewName);
                // When the hint cube lacks the view, the code falls through to the full scan
                // instead of failing.
                if (hintMatch.Success)
                    return hintMatch;
            }

            var allCubes = new List<string>(instance.CubeNames);
            // Catalogs of more than 200 cubes are refused outright rather than scanned. Exactly
            // 200 is still scanned.
            if (allCubes.Count > 200)
            {
                // Guard against scanning very large catalogs.
                return new ResolutionResult
                {
                    Success = false,
                    ErrorCode = "resolution.no_cube",
                    ErrorMessage = $"Connection '{instance.Name}' has {allCubes.Count} cubes; substring-match scan too expensive. " +
                                   "Try `cube_list_names` (paginated) to find the exact cube name, then retry with `cube` only."
                };
            }

            // Look the view up on every cube (parallelized, bounded).
            var sem = new SemaphoreSlim(8);
            var matches = new List<Tuple<string, View>>();
            var matchesLock = new object();
            var tasks = new List<Task>();

            foreach (var c in allCubes)
            {
                string cubeName = c;
                tasks.Add(Task.Run(async () =>
                {
                    await sem.WaitAsync();
                    try
                    {
                        var views = await instance.FindViewsByNameAsync(cubeName, viewName);
                        if (views.Count > 0)
                        {
                            // Tasks finish in any order, so the list order is not the cube order.
                            // It is locked because List is not thread-safe.
                            lock (matchesLock) { matches.Add(Tuple.Create(cubeName, views[0])); }
                        }
                    }
                    finally { sem.Release(); }
                }));
            }

            await Task.WhenAll(tasks);

            if (matches.Count == 0)
            {
                return new ResolutionResult
                {
                    Success = false,
                    ErrorCode = "resolution.empty_view",
                    ErrorMessage = $"No view contains fragment '{viewName}' on cube matching '{instance.Name}'."
                };
            }

            // The scan must find exactly one cube; ties are reported with every cube name so the
            // caller can pass `cube`.
            if (matches.Count > 1)
            {
                var options = string.Join(", ", matches.ConvertAll(t => t.Item1));
                return new ResolutionResult
                {
                    Success = false,
                    ErrorCode = "resolution.no_cube",
                    ErrorMessage = $"View fragment '{viewName}' exists on multiple cubes: {options}. Pass `cube` explicitly to disambiguate."
                };
            }

            return new ResolutionResult
            {
                Success = true,
                ResolvedCube = matches[0].Item1,
                ResolvedView = matches[0].Item2
            };
        }

        /// <summary>
        /// Look up `viewName` on the given cube; the first matching view wins.
        /// </summary>
        private static async Task<ResolutionResult> ResolveViewInCubeAsync(IInstanceContext instance, string cube, string viewName)
        {
            // Only the first returned view is used when several views match on the same cube.
            var views = await instance.FindViewsByNameAsync(cube, viewName);
            if (views.Count == 0)
            {
                return new ResolutionResult
                {
                    Success = false,
                    ErrorCode = "resolution.empty_view",
                    ErrorMessage = $"View fragment '{viewName}' not found on cube '{cube}' on connection '{instance.Name}'."
                };
            }
            return new ResolutionResult { Success = true, ResolvedCube = cube, ResolvedView = views[0] };
        }

        /// <summary>
        /// Generate the next free AF# id given the set of ids already used on
        /// the worksheet. Starts at 1 and increments until an unused id is found.
        /// </summary>
        public static string GenerateNextAfId(ISet<string> existingIds)
        {
            // The lowest free number is reused. Example: with AF1 and AF3 on the sheet, the result
            // is AF2. This loop always ends because the set is finite.
            int n = 1;
            while (true)
            {
                string candidate = "AF" + n;
                if (!existingIds.Contains(candidate)) return candidate;
                n++;
            }
        }

        public static void Register(SliceToolExecutor exec)
        {
            exec.Register(new ToolDefinition
            {
                Name = "slice-insert-form",
                Description =
                    "Insert an ActiveForm — a live in-memory slice of a TM1 view OR an existing subset (drill-down) as a cube of dimension elements — into the currently-open workbook at the user's current selection. " +
                    "Use this whenever the user wants the results placed directly in the workbook rather than just returned as text — phrases like " +
                    "*write this into the ActiveFormHost*, *test in the workbook*, *drop a slice on the live sheet*, *insert a form for cube X*, " +
                    "*show me this view cube in the workbook*, *build an anchor on employee/board_members*, " +
                    "*add a subset my_board as an ActiveForm*, *insert a drill-down form for cube <subset name>* all map to this tool. " +
                    "DO NOT use this when the user explicitly asks for a file (`*.xlsx`, `*.yaml`, `*.csv`) — pointing that at the workbook is also wrong." +
                    "The inserted form is registered with the workbook's ActiveForms collection so a follow-up `slice-attach` (or the equivalent host " +
                    "refresh) can populate it. Resolves the cube and view as follows: " +
                    "Cube — two-pronged substring-match (case-insensitive, fuzzy by design): " +
                    "(1) `cube` argument (when supplied): match against actual TM1 cube names, fail closed on no/multi-match so the LLM sees an actionable error. " +
                    "(2) `activeCellCubeHint` (when cube empty): same substring-match against the AFPRODUCT formula inside the user's selected AF# cell — workbook effectively tells us which cube the sheet was built for. " +
                    "If both are blank, the tool refuses with 'Cube is required' — recommend session_setup_required first to hydrate the local metadata cache so cube resolution and form persistence work. " +
                    "View: if `viewName` non-empty the tool substring-matches it case-insensitively against view names across the resolved cube (also fail-closed on multi-match). When `viewName` is empty the tool falls back to `Shared:Default` if the resolved cube has one. " +
                    "`activeFormId` is auto-generated per workbook (AF1, AF2, ...) unless caller supplies one. Position is taken from Excel's current ActiveCell. " +
                    "Returns cube, view, activeFormId, position, cellAddress. Requires confirmation.",
                RequiresConfirmation = true,
                Category = ToolCategory.ToolCategoryConstants.SliceToolCategoryName,
                HumanLabel = "Insert Form",
                Parameters = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""cube"": { ""type"": ""string"", ""description"": ""Cube the form slices on. May be a friendly fragment — tool substring-matches case-insensitively (`Project` matches `Project`, `Projects`, or `Capex Projects`). If multiple cubes match, options are returned and you should pick one explicitly. If the user omits cube, leave this empty and let the tool fall back to activeCellCubeHint (substring-matched against the selected AF cell's stored cube when present)."" },
                        ""viewName"": { ""type"": ""string"", ""description"": ""View to render. May be a friendly fragment — tool substring-matches case-insensitively across views in the resolved cube. 'HeadcountNoHeadcountWorkerIds' matches 'HeadcountNoHeadcountWorkerIds' exactly; 'NoHeadcountWorker' also matches it; 'Headcount' would match multiple matching views on the same cube and trigger a disambiguation error. If empty, falls back to the cube's Shared:Default view when one exists."" },
                        ""activeFormId"": { ""type"": ""string"", ""description"": ""Optional AF# suffix (e.g., 'AF1'). If empty, auto-generated from existing AF# cells in the workbook.""},
                        ""activeCellCubeHint"": { ""type"": ""string"", ""description"": ""Cube name to use as a fallback when the 'cube' parameter is empty. Callers (e.g. AttachActiveForm) should supply the AF anchor cell's Formula-embedded cube reference (the first quoted token inside AFPRODUCT(...)) so the inserted form targets the same cube the user had in mind. Without this hint, the tool falls back to fuzzy view-name substring search across all connected cubes, which can return the wrong cube (empirically picks 'Metrics' for a 'PersonDemographicDetails_Header' view that actually belongs to cube 'Employee')."" }
                    }
                }")
            },
            async (ToolCall call) =>
            {
                try
                {
                    string viewName        = (string)call.Arguments["viewName"];
                    string instanceName    = (string)call.Arguments["instanceName"];
                    // A missing cube argument becomes an empty string, which ResolveAsync treats
                    // as absent.
                    string userCube        = (string)call.Arguments["cube"] ?? "";
                    // Normalize chartLocationType to lowercase before resolving the chart-insertion flag.
                    string chartLocationType = ((string)call.Arguments["chartLocationType"] ?? Str.DEFAULT_CHART_LOCATION).ToLowerInvariant();
                    // Only the right-chart location sets the flag to 1. Every other value,
                    // including the default, gives 0.
                    int insertChart        = chartLocationType == Str.RIGHT_CHART ? 1 : 0;

                    var instance = InstanceContext.FromCurrentlyConnected(instanceName);
                    if (instance == null)
                        return ToolResult.Fail("Not connected to TM1. Call Connect first.");

                    // Step 1 — Capture Excel state on the main thread.
                    TaskCompletionSource<ActiveFormContext> tcs = new TaskCompletionSource<ActiveFormContext>();
                    // Excel COM objects may only be touched on the main thread, so the capture is
                    // queued as a macro and its result is awaited. Exceptions thrown there reach
                    // this await through SetException.
                    ExcelAsyncUtil.QueueAsMacro(() =>
                    {
                        try   { tcs.SetResult(CaptureExcelState()); }
                        catch (Exception ex) { tcs.SetException(ex); }
                    });
                    ActiveFormContext ctx = await tcs.Task;

                    if (ctx == null || ctx.ActiveCell == null)
                        return ToolResult.Fail("No active Excel cell — click an empty cell first.");

                    // Step 2 — resolve cube + view from the LLM-supplied strings,
                    // with the cube of the form under the active cell as fallback.
                    string activeCellCubeHint = ctx.WorkbookCubeHint;
                    ResolutionResult resolution = await ResolveAsync(instance, userCube, viewName, activeCellCubeHint);

                    if (!resolution.Success)
                    {
                        return ToolResult.Fail($"{resolution.ErrorCode}: {resolution.ErrorMessage}");
                    }

                    // Step 3 — Determine the AF# id.
                    string userAfId = (string)call.Arguments["activeFormId"];
                    string afId = !string.IsNullOrEmpty(userAfId) ? userAfId : GenerateNextAfId(ctx.ExistingAfIds);

                    // Refuse Private views: they cannot be referenced as a formula source.
                    string viewTypeStr = resolution.ResolvedView != null ? resolution.ResolvedView.Type : null;
                    // The comparison is ordinal and case-sensitive. A null type, meaning no
                    // resolved view, is not refused here.
                    if (string.Equals(viewTypeStr, "Private", StringComparison.Ordinal))
                    {
                        return ToolResult.Fail(
                            $"schema.private_view: View '{resolution.ResolvedView.Name}' on cube " +
                            $"'{resolution.ResolvedCube}' is private to TM1's /Applications workspace " +
                            $"and cannot be referenced as a formula source (type '{viewTypeStr ?? "unknown"}'). " +
                            $"Insert refused — calling AFPRODUCT against a Private view surfaces " +
                            $"an empty grid with no error signal in Excel. Pick a Shared or NoAcl view.");
                    }

                    // Step 4 — Material mutation on main thread.
                    TaskCompletionSource<ToolResult> mutT = new TaskCompletionSource<ToolResult>();
                    // The insert and the address lookup touch Excel, so they run as a second
                    // macro. Any failure there becomes a failed result instead of an exception, so
                    // the await below always completes.
                    ExcelAsyncUtil.QueueAsMacro(() =>
                    {
                        try
                        {
                            AddIn.AddEmptyActiveForm(
                                ctx.ActiveCell,
                                instance.Name,
                                resolution.ResolvedCube,
                                resolution.ResolvedView,
                                afId,
                                insertChart);

                            // The address is relative A1 with no sheet in it; the sheet name is
                            // prefixed by hand.
                            string addr          = ctx.ActiveCell.Worksheet.Name + "!" + ctx.ActiveCell.Address[false, false, Excel.XlReferenceStyle.xlA1, false];

                            JObject json = new JObject();
                            json["instanceName"]      = instance.Name;
                            json["cube"]              = resolution.ResolvedCube;
                            json["viewName"]          = resolution.ResolvedView.Name;
                            json["chartLocationType"] = chartLocationType;
                            json["activeFormId"]      = afId;
                            json["cellAddress"]       = addr;
                            // The message is the range name built from the AF id, matching the AF
                            // indicator used when the names were scanned.
                            json["message"]           = Str.AFRangeNameIndicator + afId;

                            var result = ToolResult.Ok(json.ToString());
                            mutT.SetResult(result);
                        }
                        catch (Exception ex) { mutT.SetResult(ToolResult.Fail("Insert failed: " + ex.Message)); }
                    });

                    return await mutT.Task;
                }
                catch (Exception ex)
                {
                    // This catches failures outside the macro bodies: argument casts, the capture,
                    // and resolution, including lookup errors from the scan.
                    return ToolResult.Fail("Insert failed: " + ex.Message);
                }
            });
        }
    }
}
