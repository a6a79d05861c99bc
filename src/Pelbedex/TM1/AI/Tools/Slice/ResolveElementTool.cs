/*
 * Turns a user's phrase into ranked element candidates for the open planning form. Execute first
 * checks the phrase and picks a connection. It then snapshots the active form on the macro thread
 * and builds targets from the column and row dimensions, adding a caller-named dimension if
 * neither axis already covers it. RunStrategies passes every target through each strategy in turn,
 * merges and de-duplicates the candidates, and decides whether the top one is clear enough to pick
 * automatically. The outcome goes back as compact JSON listing the targets, up to ten candidates
 * with rounded scores, and the auto-picked element or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using Pelbedex.TM1.API;
using Pelbedex.TM1.AI.Tools;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    /// <summary>
    /// Resolves a user phrase (or an existing formula element that no longer
    /// resolves) to real TM1 element(s), using the dimensions on the active
    /// form's column and row axes (or an explicitly named dimension) as targets.
    ///
    /// Runs a pipeline of <see cref="Slice.IResolveStrategy"/> implementations
    /// over each target dimension, collects their candidates, de-dups, and
    /// either auto-picks a confident winner or returns ranked suggestions.
    /// </summary>
    public static partial class ResolveElementTool
    {
        /// <summary>
        /// One dimension and hierarchy to search, plus the members already on that axis, which are
        /// handed to strategies as context. Siblings must not be null, because Execute reports its
        /// Count.
        /// </summary>
        public class ResolveTarget
        {
            // `source` labels where this target came from ("column", "row" or
            // "explicit"), purely for the JSON result the LLM reads.
            public ResolveTarget(string dim, string hier, List<string> siblings, string source = null)
            { Dim = dim; Hier = hier; Siblings = siblings; Source = source; }
            public string Dim;
            public string Hier;
            public List<string> Siblings;
            public string Source;
        }

        /// <summary>
        /// Duplicate candidates across strategies later collapse to the highest score. Because the
        /// sorting is stable, a candidate from an earlier strategy here wins when scores are equal.
        /// </summary>
        private static readonly IResolveStrategy[] Strategies = new IResolveStrategy[]
        {
            new DirectMatchStrategy(),
            new PatternedDimStrategy(),
        };

        /// <summary>
        /// The top candidate is auto-picked only when it scores at least 0.9 and beats the
        /// runner-up by at least 0.2. For example, 0.95 against 0.70 is picked, but 0.95 against
        /// 0.80 is not.
        /// </summary>
        private const double AutoPickThreshold = 0.9;
        private const double TieMargin = 0.2;

        /// <summary>
        /// Exposes Execute as a read-category tool that runs without user confirmation. The name,
        /// schema and labels all come from the catalog.
        /// </summary>
        public static void Register(SliceToolExecutor exec)
        {
            exec.RegisterTool(new ToolDefinition
            {
                Name = AiToolCatalog.ResolveElement,
                Description = AiToolCatalog.ResolveElementDescription,
                Parameters = JObject.Parse(AiToolCatalog.ResolveElementSchemaJson),
                RequiresConfirmation = false,
                Category = AiToolCatalog.ReadCategory,
                HumanLabel = AiToolCatalog.ResolveElementHumanLabel,
            },
            d => Execute(d.Arguments));
        }

        private static async Task<ToolResult> Execute(JObject d)
        {
            var phrase = (string)d[AiToolCatalog.Field.Phrase];
            if (string.IsNullOrWhiteSpace(phrase))
                return ToolResult.Fail(AiToolCatalog.ResolveElementValidationError);

            // A missing connection fails early, before the form is touched.
            var instance = ResolveInstance((string)d[AiToolCatalog.Field.Instance]);
            if (instance == null)
                return ToolResult.Fail(AiToolCatalog.ResolveElementNoInstanceError);

            var explicitDim = (string)d[AiToolCatalog.Field.Dim];
            var explicitHier = (string)d[AiToolCatalog.Field.Hier];
            var targets = new List<ResolveTarget>();
            AfColumnHelper.ColumnAxisSnapshot snap = null;
            // The snapshot runs through OnMacro after the selection context is prepared. Any
            // exception is swallowed, so having no form simply adds no axis targets.
            try
            {
                snap = await AfColumnHelper.OnMacro(() => { AddIn.PrepareSelectionContext(); return AfColumnHelper.SnapshotColumnAxis(AddIn.GetActiveForm()); });
            }
            catch { /* no active Analyst window */ }
            if (snap != null && snap.Ok)
            {
                // Column siblings are the distinct, non-empty column members, compared
                // case-insensitively, so a repeated member counts once.
                var siblings = snap.Columns.Select(c => c.Member).Where(s => !string.IsNullOrEmpty(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // A dim that only ever lives ON THE ROWS can't be reached by the
                // column axis at all: include the row dimension too so its
                // elements are a real match candidate.
                if (!string.IsNullOrEmpty(snap.Dimension))
                    targets.Add(new ResolveTarget(snap.Dimension, snap.Hierarchy, siblings, "column"));
                // A null RowMembers becomes an empty list, which keeps Siblings non-null for the
                // Count in the result.
                if (!string.IsNullOrEmpty(snap.RowDimension))
                    targets.Add(new ResolveTarget(snap.RowDimension, snap.RowHierarchy, snap.RowMembers ?? new List<string>(), "row"));
            }
            // The named dimension is added only when no axis target already has that name
            // (case-insensitive). With no hierarchy given, the hierarchy defaults to the dimension
            // name.
            if (!string.IsNullOrEmpty(explicitDim) && !targets.Any(t => string.Equals(t.Dim, explicitDim, StringComparison.OrdinalIgnoreCase)))
                targets.Add(new ResolveTarget(explicitDim, string.IsNullOrEmpty(explicitHier) ? explicitDim : explicitHier, new List<string>(), "explicit"));

            // This is reached when there is no usable snapshot and no dimension was named.
            if (targets.Count == 0)
                return ToolResult.Fail(AiToolCatalog.ResolveElementNoColumnContactError);

            var outcome = await RunStrategies(instance, targets, phrase);

            var candidates = outcome.Ranked;
            var autoPick = outcome.AutoPick;

            var result = new JObject
                {
                    [AiToolCatalog.Field.Phrase] = phrase,
                    [AiToolCatalog.Field.TargetedDimensions] = new JArray(targets.Select(t => (JObject)new JObject
                    {
                        // Only the number of siblings is reported, not the members themselves.
                        [AiToolCatalog.Field.Dim] = t.Dim,
                        [AiToolCatalog.Field.Hier] = t.Hier,
                        [AiToolCatalog.Field.TargetedVia] = t.Source,
                        [AiToolCatalog.Field.Siblings] = t.Siblings.Count,
                    })),
                    [AiToolCatalog.Field.Candidates] = new JArray(candidates.Select(c => (JObject)new JObject
                    {
                        [AiToolCatalog.Field.Element] = c.Element,
                        [AiToolCatalog.Field.Caption] = c.Caption,
                        [AiToolCatalog.Field.Dim] = c.Dimension,
                        [AiToolCatalog.Field.Hier] = c.Hierarchy,
                        [AiToolCatalog.Field.Score] = Math.Round(c.Score, 3),
                        [AiToolCatalog.Field.Reason] = c.Reason,
                    })),
                    [AiToolCatalog.Field.AutoPicked] = autoPick,
                };
            return ToolResult.Ok(result.ToString(Formatting.None));
        }

        /// <summary>
        /// Ranked candidates plus the element picked automatically, if any.
        /// </summary>
        public class ResolutionOutcome
        {
            public List<ResolutionCandidate> Ranked = new List<ResolutionCandidate>();
            public string AutoPick;
        }

        /// <summary>
        /// Runs every <see cref="Slice.IResolveStrategy"/> over every target and
        /// merges their candidates.
        /// </summary>
        public static async Task<ResolutionOutcome> RunStrategies(Instance instance, IEnumerable<ResolveTarget> targets, string text)
        {
            var raw = new List<ResolutionCandidate>();
            foreach (var t in targets)
                foreach (var s in Strategies)
                {
                    List<ResolutionCandidate> got = null;
                    // Each strategy call on each target is isolated. If one throws or returns null
                    // it is skipped, and the other calls still run.
                    try { got = await s.FindCandidates(instance, t.Dim, t.Hier, text, t.Siblings); } catch { }
                    if (got != null) raw.AddRange(got);
                }
            // Empty element names are dropped. Candidates are then grouped by dimension plus
            // element, case-insensitively, with a control character between them so that dimension
            // "AB" with element "C" can't collide with "A" and "BC". Each group keeps its
            // best-scoring entry, and only the top ten overall survive.
            var ranked = raw.Where(c => !string.IsNullOrEmpty(c.Element))
                .GroupBy(c => c.Dimension + "\u0001" + c.Element, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderByDescending(c => c.Score).First())
                .OrderByDescending(c => c.Score)
                .Take(10).ToList();
            string autoPick = null;
            // A lone candidate needs only to reach the threshold. With two or more candidates, the
            // gap to second place must also be at least the margin; for example, 0.92 against 0.75
            // gives a gap of 0.17, so nothing is picked.
            if (ranked.Count > 0 && ranked[0].Score >= AutoPickThreshold && (ranked.Count == 1 || ranked[0].Score - ranked[1].Score >= TieMargin))
                autoPick = ranked[0].Element;
            return new ResolutionOutcome { Ranked = ranked, AutoPick = autoPick };
        }

        /// <summary>
        /// Prefers logged-in connections and falls back to all of them when none is logged in. A
        /// name is matched exactly, then case-insensitively within that pool, then
        /// case-insensitively across all connections, so a named connection that is logged out can
        /// still be returned.
        /// </summary>
        private static Instance ResolveInstance(string name)
        {
            if (Instances.Current == null || Instances.Current.Count == 0) return null;
            var all = Instances.Current.Values.ToList();
            var live = all.Where(x => x.IsLoggedIn).ToList();
            var pool = live.Count > 0 ? live : all;
            if (!string.IsNullOrEmpty(name))
            {
                var m = pool.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.Ordinal))
                    ?? pool.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))
                    ?? all.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                if (m != null) return m;
            }
            // An empty or unmatched name yields the first pool entry. The pool is never empty
            // here, because the count was checked above.
            return pool[0];
        }
    }
}
