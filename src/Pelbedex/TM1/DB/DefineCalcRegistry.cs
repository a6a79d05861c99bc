/*
 * Holds the calculated-member definitions registered by DefineCalc cells during a calculation and
 * answers lookups for them. ParseMun splits a bracketed member name into dimension, hierarchy and
 * member. Register stores the parsed entry under its lowercased three-part name, so a later
 * registration of the same member replaces an earlier one. NewCalcCycle only bumps a counter, and
 * Register clears the whole registry lazily on its first call in a new cycle. The Get and Find
 * methods return snapshots or first matches from that shared dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Pelbedex.TM1.DB
{
    /// <summary>
    /// Represents a single DefineCalc function entry found in a sheet.
    /// </summary>
    public class DefineCalcEntry
    {
        /// <summary>
        /// The Datasource parameter (cube name or wildcard *).
        /// </summary>
        public string Datasource { get; set; }

        /// <summary>
        /// The ServerName parameter (server name or wildcard *).
        /// </summary>
        public string ServerName { get; set; }

        /// <summary>
        /// The CalcMUN parameter: dimension[.hierarchy].memberName in bracket notation.
        /// </summary>
        public string CalcMun { get; set; }

        /// <summary>
        /// Parsed dimension name from CalcMUN.
        /// </summary>
        public string Dimension { get; set; }

        /// <summary>
        /// Parsed hierarchy name from CalcMUN. When not specified in CalcMUN, this is set to the dimension name.
        /// </summary>
        public string Hierarchy { get; set; }

        /// <summary>
        /// Parsed member (element) name from CalcMUN.
        /// </summary>
        public string MemberName { get; set; }

        /// <summary>
        /// The Expression parameter (the actual MDX calculation).
        /// </summary>
        public string Expression { get; set; }

        /// <summary>
        /// Gets the full normalized MUN in bracket notation.
        /// </summary>
        public string NormalizedMun => $"[{MemberHelper.EscapeMDXName(Dimension)}].[{MemberHelper.EscapeMDXName(Hierarchy)}].[{MemberHelper.EscapeMDXName(MemberName)}]";

        /// <summary>
        /// Remaps dimension/hierarchy references inside the Expression string given actual dimension names.
        /// This makes the expression portable across all cubes regardless of dimension naming.
        /// </summary>
        public string RemapExpression(string actualDimension, string actualHierarchy)
        {
            // Returns the expression unchanged when the actual names match the parsed ones,
            // ignoring case.
            if (string.Equals(Dimension, actualDimension, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(Hierarchy, actualHierarchy, StringComparison.OrdinalIgnoreCase))
                return Expression;

            // Only references written as [Dimension].[Hierarchy] are rewritten, case-insensitively
            // and as literal text: with Dimension and Hierarchy Branch and actual names Org,
            // [Branch].[Branch].[200]+[Branch].[300] becomes [Org].[Org].[200]+[Branch].[300].
            return Regex.Replace(
                Expression,
                Regex.Escape("[" + Dimension + "].[" + Hierarchy + "]"),
                "[" + actualDimension + "].[" + actualHierarchy + "]",
                RegexOptions.IgnoreCase);
        }
    }

    /// <summary>
    /// Global registry of DefineCalc functions encountered during formula evaluation.
    /// Keyed by normalized MUN (lowercase).
    /// </summary>
    public static class DefineCalcRegistry
    {
        /// <summary>
        /// The comparer and the lowercased keys both make lookups case-insensitive; the field is
        /// static, so one registry is shared by all callers in the AppDomain.
        /// </summary>
        private static ConcurrentDictionary<string, DefineCalcEntry> _entries
            = new ConcurrentDictionary<string, DefineCalcEntry>(StringComparer.OrdinalIgnoreCase);

        // Tracks the calc cycle in which the entries were last cleared
        private static long _lastClearedCalc = 0;
        /// <summary>
        /// Bumped by NewCalcCycle; Register compares it with _lastClearedCalc to detect the first
        /// registration of a new cycle.
        /// </summary>
        private static long _calcCounter = 0;

        /// <summary>
        /// Bracketed parts may contain ] only when escaped as ]], and the pattern is not anchored, so any text around
        /// the first bracketed match is ignored.
        /// </summary>
        private static readonly Regex ThreePartMunRegex = new Regex(@"\[((?:[^\]]|\]\])+)\]\.\[((?:[^\]]|\]\])+)\]\.\[((?:[^\]]|\]\])+)\]", RegexOptions.Compiled);
        private static readonly Regex TwoPartMunRegex = new Regex(@"\[((?:[^\]]|\]\])+)\]\.\[((?:[^\]]|\]\])+)\]", RegexOptions.Compiled);

        /// <summary>
        /// Parses a CalcMUN string into dimension, hierarchy, and member.
        /// Supports formats:
        ///   [Dimension].[Hierarchy].[Member]  -> explicit hierarchy
        ///   [Dimension].[Member]               -> hierarchy defaults to dimension name
        /// </summary>
        public static DefineCalcEntry ParseMun(string mun)
        {
            if (string.IsNullOrEmpty(mun))
                return null;

            mun = mun.Trim();

            // Try 3-part format: [Dim].[Hier].[Member]
            var match3 = ThreePartMunRegex.Match(mun);
            // The three-part form is tried first because any three-part name also contains a
            // two-part match formed by its first two brackets.
            if (match3.Success)
            {
                return new DefineCalcEntry
                {
                    Dimension = match3.Groups[1].Value.Replace("]]", "]"),
                    Hierarchy = match3.Groups[2].Value.Replace("]]", "]"),
                    MemberName = match3.Groups[3].Value.Replace("]]", "]")
                };
            }

            // Try 2-part format: [Dim].[Member]  -> hierarchy defaults to dimension
            var match2 = TwoPartMunRegex.Match(mun);
            // [Branch].[Central Region] parses as Dimension Branch, Hierarchy Branch and
            // MemberName Central Region.
            if (match2.Success)
            {
                var dim = match2.Groups[1].Value.Replace("]]", "]");
                return new DefineCalcEntry
                {
                    Dimension = dim,
                    Hierarchy = dim,
                    MemberName = match2.Groups[2].Value.Replace("]]", "]")
                };
            }

            // Null for null or empty input and for text with fewer than two bracketed parts; the
            // callers here treat null as an invalid member name.
            return null;
        }

        /// <summary>
        /// Call at the start of each new calculation.
        /// Previous registrations are cleared on the next registration of the new calc cycle.
        /// </summary>
        public static void NewCalcCycle()
        {
            System.Threading.Interlocked.Increment(ref _calcCounter);
        }

        /// <summary>
        /// Registers a DefineCalc function call found in a cell formula.
        /// </summary>
        public static void Register(string datasource, string serverName, string calcMun, string expression)
        {
            // If we're in a new calc cycle, clear old entries
            if (_lastClearedCalc != _calcCounter)
            {
                // With the counter at 3 and last cleared at 2, this call empties the registry and
                // records 3, and later registrations in cycle 3 keep accumulating; a cycle with no
                // registration leaves earlier entries in place.
                _lastClearedCalc = _calcCounter;
                _entries.Clear();
            }

            var entry = ParseMun(calcMun);
            // Unparseable member names are dropped without notice, after the cycle clear has
            // already happened.
            if (entry == null)
                return;

            entry.Datasource = string.IsNullOrEmpty(datasource) || datasource == "*" ? "*" : datasource;
            entry.ServerName = string.IsNullOrEmpty(serverName) || serverName == "*" ? "*" : serverName;
            entry.CalcMun = calcMun;
            entry.Expression = expression;

            // Keyed by the three-part name, so [Branch].[X] and [Branch].[Branch].[X] land on the
            // same key and the later call wins.
            var key = entry.NormalizedMun.ToLowerInvariant();
            _entries[key] = entry;
        }

        /// <summary>
        /// Forcefully clears all registered entries.
        /// </summary>
        public static void Clear()
        {
            _entries.Clear();
        }

        /// <summary>
        /// Gets all definitions that match the given server+cube filter.
        /// </summary>
        public static IReadOnlyCollection<DefineCalcEntry> GetDefinitions(string serverName, string cubeName)
        {
            // Entries stored as * match any server or cube: Datasource * with ServerName Prod
            // matches Prod with any cube, but not another server. The list is copied, so callers
            // get a snapshot.
            return _entries.Values.Where(d =>
                (d.ServerName == "*" || string.Equals(d.ServerName, serverName, StringComparison.OrdinalIgnoreCase)) &&
                (d.Datasource == "*" || string.Equals(d.Datasource, cubeName, StringComparison.OrdinalIgnoreCase))
            ).ToList().AsReadOnly();
        }

        public static IReadOnlyCollection<DefineCalcEntry> GetAllDefinitions()
        {
            return _entries.Values.ToList().AsReadOnly();
        }

        /// <summary>
        /// Searches registered definitions by member name, tolerating dimension naming differences.
        /// First tries exact match, then falls back to member-name-only match.
        /// </summary>
        public static DefineCalcEntry FindByMemberName(string dimension, string hierarchy, string memberName)
        {
            // Tries dimension and member together first, then member alone; member names are
            // compared after Helper.ToLowerAndRemoveSpaces on both sides.
            string normalizedMember = Helper.ToLowerAndRemoveSpaces(memberName);

            // Priority 1: Exact dimension + member match
            var match = _entries.Values.FirstOrDefault(d =>
                Helper.ToLowerAndRemoveSpaces(d.MemberName) == normalizedMember &&
                string.Equals(d.Dimension, dimension, StringComparison.OrdinalIgnoreCase));

            if (match != null) return match;

            // Priority 2: Any dimension with matching member name
            return _entries.Values.FirstOrDefault(d =>
                Helper.ToLowerAndRemoveSpaces(d.MemberName) == normalizedMember);
        }
    }
}
