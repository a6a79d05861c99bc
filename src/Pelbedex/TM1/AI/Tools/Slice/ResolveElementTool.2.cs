using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Pelbedex.Query;
using Pelbedex.TM1.API;
using Pelbedex.TM1.AI.Resources.Lang;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    // Fuzzy member resolution tool. The model hands it a loosely-worded name and gets
    // back ranked real TM1 member IDs per dimension. The model decides whether to use
    // the auto-pick or ask the user based on the top score and the gap to the runner-up.
    //
    // Targets come from the active slice's column and row axes plus an optional
    // caller-provided dimension/hierarchy. Every strategy in Strategies is run against
    // every target and the results are merged by RunStrategies.
    public static class ResolveElementTool
    {
        /// <summary>
        /// Minimum top score for an auto-pick; a lower top score always leaves the choice to the
        /// model.
        /// </summary>
        private const double AUTO_PICK_THRESHOLD = 0.9;
        /// <summary>
        /// Required gap between the top two scores; a close runner-up means the match is ambiguous
        /// and no auto-pick is returned.
        /// </summary>
        private const double AUTO_PICK_MARGIN = 0.2;
        /// <summary>
        /// Cap on candidates returned after dedup and sort, across all targets combined.
        /// </summary>
        private const int TOP_N = 10;

        /// <summary>
        /// Order matters only for ties: OrderByDescending is stable, so with equal scores the copy
        /// from the earlier strategy, or earlier target, is kept and listed first.
        /// </summary>
        private static readonly IResolveStrategy[] Strategies = new IResolveStrategy[]
        {
            new DirectMatchStrategy(),
            new PatternedDimStrategy()
        };

        public static void Register(SliceToolExecutor exec)
        {
            exec.Register(new ToolDefinition
            {
                Name = Consts.TOOL_RESOLVE_ELEMENT_NAME,
                Description = Consts.TOOL_RESOLVE_ELEMENT_DESCRIPTION,
                Parameters = JObject.Parse(Consts.TOOL_RESOLVE_ELEMENT_PARAMETERS),
                RequiresConfirmation = false,
                Category = Consts.TOOL_CATEGORY_DISCOVERY,
                HumanLabel = Consts.TOOL_RESOLVE_ELEMENT_HUMAN_LABEL
            }, async call => await Execute(call.Arguments));
        }

        private static async Task<ToolResult> Execute(JObject d)
        {
            string text = (string)d[Consts.TOOL_RESOLVE_ARG_TEXT];
            if (string.IsNullOrWhiteSpace(text))
                return ToolResult.Fail(Texts.TOOL_RESOLVE_FAIL_TEXT_REQUIRED);

            Instance instance = ResolveInstance((string)d[Consts.TOOL_ARG_INSTANCE]);
            if (instance == null)
                return ToolResult.Fail(Texts.EXEC_UNKNOWN_INSTANCE);

            string explicitDim = (string)d[Consts.TOOL_RESOLVE_ARG_DIMENSION];
            string explicitHier = (string)d[Consts.TOOL_RESOLVE_ARG_HIERARCHY];

            var targets = new List<ResolveTarget>();

            // Slice axes of the active form, read on the macro thread.
            AfColumnHelper.ColumnAxisSnapshot axis = null;
            // Any failure while reading the active form is swallowed so the tool can still run on
            // an explicit dimension alone.
            try { axis = await AfColumnHelper.OnMacro(() => { AddIn.PrepareSelectionContext(); return AfColumnHelper.SnapshotColumnAxis(AddIn.GetActiveForm()); }); }
            catch { }
            if (axis != null && axis.Ok)
            {
                // Column members are deduped case-insensitively and empties removed before being
                // passed as siblings to the strategies.
                List<string> colMembers = axis.Columns.Select(c => c.Member).Distinct(StringComparer.OrdinalIgnoreCase).Where(m => !string.IsNullOrEmpty(m)).ToList();
                if (!string.IsNullOrEmpty(axis.Dimension))
                    targets.Add(new ResolveTarget(axis.Dimension, axis.Hierarchy, colMembers, Consts.RESOLVE_TARGET_SOURCE_COLUMNS));
                if (!string.IsNullOrEmpty(axis.RowDimension))
                    targets.Add(new ResolveTarget(axis.RowDimension, axis.RowHierarchy, axis.RowMembers ?? new List<string>(), Consts.RESOLVE_TARGET_SOURCE_ROWS));
            }

            // Explicit caller-provided dimension/hierarchy, unless an axis already covers it.
            if (!string.IsNullOrEmpty(explicitDim) && !targets.Any(t => string.Equals(t.Dim, explicitDim, StringComparison.OrdinalIgnoreCase)))
                targets.Add(new ResolveTarget(explicitDim, string.IsNullOrEmpty(explicitHier) ? explicitDim : explicitHier, new List<string>(), Consts.RESOLVE_TARGET_SOURCE_EXPLICIT));

            // Nothing to rank against.
            if (targets.Count == 0)
                return ToolResult.Fail(Texts.TOOL_RESOLVE_FAIL_NO_TARGETS);

            ResolutionOutcome outcome = await RunStrategies(instance, targets, text);

            return ToolResult.Ok(new JObject
            {
                [Consts.TOOL_RESOLVE_ARG_TEXT] = text,
                [Consts.TOOL_RESOLVE_RESUL_TARGETS] = new JArray(targets.Select(t => new JObject
                {
                    [Consts.TOOL_RESOLVE_ARG_DIMENSION] = t.Dim,
                    [Consts.TOOL_RESOLVE_ARG_HIERARCHY] = t.Hier,
                    [Consts.RESOLVE_TARGET_JSON_FIELD_SOURCE] = t.Source,
                    [Consts.RESOLVE_TARGET_JSON_FIELD_SIBLINGS_COUNT] = t.Siblings.Count
                })),
                [Consts.TOOL_RESOLVE_ARG_CANDIDATES] = new JArray(outcome.Ranked.Select(c => new JObject
                {
                    [Consts.TOOL_RESOLVE_RESUL_ELEMENT] = c.Element,
                    [Consts.TOOL_RESOLVE_RESUL_CAPTION] = c.Caption,
                    [Consts.TOOL_RESOLVE_ARG_DIMENSION] = c.Dimension,
                    [Consts.TOOL_RESOLVE_ARG_HIERARCHY] = c.Hierarchy,
                    [Consts.TOOL_RESOLVE_RESUL_SCORE] = Math.Round(c.Score, 3),
                    [Consts.TOOL_RESOLVE_RESUL_REASON] = c.Reason
                })),
                [Consts.TOOL_RESOLVE_ARD_AUTO_PICK] = outcome.AutoPick
            }.ToString(Formatting.None));
        }

        // Strategy pipeline. Runs every strategy against every target sequentially,
        // concatenates the candidates, dedupes by (dim, element) keeping the
        // highest-scoring copy, sorts, and returns the top-K plus an auto-pick (only
        // when score and margin both clear the thresholds).
        //
        // Each strategy call is wrapped in its own try/catch: one failing call
        // must not mask good candidates from the others.
        public static async Task<ResolutionOutcome> RunStrategies(
            Instance instance, IEnumerable<ResolveTarget> targets, string text)
        {
            var combined = new List<ResolutionCandidate>();
            foreach (ResolveTarget target in targets)
            {
                foreach (IResolveStrategy strategy in Strategies)
                {
                    try
                    {
                        // Targets and strategies are awaited one at a time, not in parallel. A
                        // null result is tolerated and simply contributes nothing.
                        List<ResolutionCandidate> found = await strategy.FindCandidates(
                            instance, target.Dim, target.Hier, text, target.Siblings);
                        if (found != null) combined.AddRange(found);
                    }
                    catch { /* one strategy failing must not mask another's candidates */ }
                }
            }

            // Dedup key joins dimension and element case-insensitively, so the same member found
            // by both strategies, or with different casing, collapses to one entry; the
            // highest-scoring copy wins. Candidates with an empty element are dropped first.
            List<ResolutionCandidate> ranked = combined
                .Where(c => !string.IsNullOrEmpty(c.Element))
                .GroupBy(c => c.Dimension + Consts.COLON + c.Element, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderByDescending(c => c.Score).First())
                .OrderByDescending(c => c.Score)
                .Take(TOP_N)
                .ToList();

            string autoPick = null;
            if (ranked.Count > 0 && ranked[0].Score >= AUTO_PICK_THRESHOLD)
            {
                // With a single candidate there is no runner-up, so clearing the threshold alone
                // is enough. Otherwise the lead must be at least the margin: 0.95 against 0.70
                // picks, 0.95 against 0.80 does not.
                bool decisive = ranked.Count == 1
                                || (ranked[0].Score - ranked[1].Score >= AUTO_PICK_MARGIN);
                if (decisive) autoPick = ranked[0].Element;
            }

            return new ResolutionOutcome { Ranked = ranked, AutoPick = autoPick };
        }

        // Picks the named instance, preferring logged-in instances; falls back to the
        // first logged-in (or any) instance when the name is missing or unknown.
        private static Instance ResolveInstance(string name)
        {
            if (Instances.Current == null || Instances.Current.Count == 0)
                return null;

            // The search pool is the logged-in instances when any exist, otherwise all instances.
            List<Instance> all = Instances.Current.Values.ToList();
            List<Instance> loggedIn = all.Where(i => i.IsLoggedIn).ToList();
            List<Instance> pool = loggedIn.Count > 0 ? loggedIn : all;

            if (!string.IsNullOrEmpty(name))
            {
                // Exact-case match in the pool is preferred, then case-insensitive in the pool,
                // then case-insensitive among all instances, so a named but logged-out instance
                // can still be chosen.
                Instance match = pool.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.Ordinal))
                                 ?? pool.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase))
                                 ?? all.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                    return match;
            }

            // Pool is never empty here because the dictionary had at least one entry; an unknown
            // or missing name falls back to its first element.
            return pool[0];
        }

        public class ResolutionOutcome
        {
            public List<ResolutionCandidate> Ranked = new List<ResolutionCandidate>();
            public string AutoPick;
        }

        public class ResolveTarget
        {
            public string Dim;
            public string Hier;
            public List<string> Siblings;
            public string Source;
            public ResolveTarget(string dim, string hier, List<string> siblings, string source = null)
            {
                Dim = dim; Hier = hier; Siblings = siblings; Source = source;
            }
        }
    }
}
