/*
 * Resolves free text that names a position (1 to 12) to an element name by inferring a naming
 * scheme from up to five sibling names and building the name expected at that position.
 * FindCandidates drives the flow. DetectPattern tests the sample against four regexes in a fixed
 * order and returns the first IPattern whose regex matches every sample. TryFindOrdinalPosition
 * maps a token of the text to a position, and the chosen pattern turns that position into element
 * names. Each generated name is checked on the server through the Instance, and only names the
 * server reports back are returned. The lookup tables are static and read-only, so no state is
 * shared between calls.
 */
namespace Pelbedex.TM1.AI.Tools.Slice
{
    using Pelbedex.TM1.API;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;

    /// <summary>
    /// Generate-then-verify slice resolver. Detects a naming pattern in the
    /// dimension's loaded siblings, synthesises the element name for the
    /// position the user's text refers to, then asks the server whether that
    /// name exists.
    /// </summary>
    public class PatternedDimStrategy : IResolveStrategy
    {
        // Ordinal aliases mapped to their 1-based position.
        private static readonly Dictionary<string, int> OrdinalAliases = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            // 1st position
            { Strings.PatternedDimStrategy_TextL2346, 1 },
            { Strings.PatternedDimStrategy_TextL2347, 1 },
            { Strings.PatternedDimStrategy_TextL2348, 1 },
            { Strings.PatternedDimStrategy_TextL2349, 1 },
            { Strings.PatternedDimStrategy_TextL2350, 1 },
            { Strings.PatternedDimStrategy_TextL2351, 1 },
            { Strings.PatternedDimStrategy_TextL2352, 1 },
            { Strings.PatternedDimStrategy_TextL2353, 1 },
            { Strings.PatternedDimStrategy_TextL2354, 1 },
            { Strings.PatternedDimStrategy_TextL2355, 2 },
            { Strings.PatternedDimStrategy_TextL2356, 2 },
            { Strings.PatternedDimStrategy_TextL2357, 2 },
            { Strings.PatternedDimStrategy_TextL2358, 2 },
            { Strings.PatternedDimStrategy_TextL2359, 2 },
            { Strings.PatternedDimStrategy_TextL2360, 2 },
            { Strings.PatternedDimStrategy_TextL2361, 2 },
            { Strings.PatternedDimStrategy_TextL2362, 2 },
            { Strings.PatternedDimStrategy_TextL2363, 2 },
            { Strings.PatternedDimStrategy_TextL2364, 2 },
            { Strings.PatternedDimStrategy_TextL2365, 3 },
            { Strings.PatternedDimStrategy_TextL2366, 3 },
            { Strings.PatternedDimStrategy_TextL2367, 3 },
            { Strings.PatternedDimStrategy_TextL2368, 3 },
            { Strings.PatternedDimStrategy_TextL2369, 3 },
            { Strings.PatternedDimStrategy_TextL2370, 3 },
            { Strings.PatternedDimStrategy_TextL2371, 3 },
            { Strings.PatternedDimStrategy_TextL2372, 3 },
            { Strings.PatternedDimStrategy_TextL2373, 4 },
            { Strings.PatternedDimStrategy_TextL2374, 4 },
            { Strings.PatternedDimStrategy_TextL2375, 4 },
            { Strings.PatternedDimStrategy_TextL2376, 4 },
            { Strings.PatternedDimStrategy_TextL2377, 4 },
            { Strings.PatternedDimStrategy_TextL2378, 4 },
            { Strings.PatternedDimStrategy_TextL2379, 4 },
            { Strings.PatternedDimStrategy_TextL2380, 4 },
            { Strings.PatternedDimStrategy_TextL2381, 5 },
            { Strings.PatternedDimStrategy_TextL2382, 5 },
            { Strings.PatternedDimStrategy_TextL2383, 5 },
            { Strings.PatternedDimStrategy_TextL2384, 5 },
            { Strings.PatternedDimStrategy_TextL2385, 5 },
            { Strings.PatternedDimStrategy_TextL2386, 5 },
            { Strings.PatternedDimStrategy_TextL2387, 6 },
            { Strings.PatternedDimStrategy_TextL2388, 6 },
            { Strings.PatternedDimStrategy_TextL2389, 6 },
            { Strings.PatternedDimStrategy_TextL2390, 6 },
            { Strings.PatternedDimStrategy_TextL2391, 6 },
            { Strings.PatternedDimStrategy_TextL2392, 6 },
            { Strings.PatternedDimStrategy_TextL2393, 6 },
            { Strings.PatternedDimStrategy_TextL2394, 6 },
            { Strings.PatternedDimStrategy_TextL2395, 7 },
            { Strings.PatternedDimStrategy_TextL2396, 7 },
            { Strings.PatternedDimStrategy_TextL2397, 7 },
            { Strings.PatternedDimStrategy_TextL2398, 7 },
            { Strings.PatternedDimStrategy_TextL2399, 7 },
            { Strings.PatternedDimStrategy_TextL2400, 7 },
            { Strings.PatternedDimStrategy_TextL2401, 7 },
            { Strings.PatternedDimStrategy_TextL2402, 7 },
            { Strings.PatternedDimStrategy_TextL2403, 7 },
            { Strings.PatternedDimStrategy_TextL2404, 8 },
            { Strings.PatternedDimStrategy_TextL2405, 8 },
            { Strings.PatternedDimStrategy_TextL2406, 8 },
            { Strings.PatternedDimStrategy_TextL2407, 8 },
            { Strings.PatternedDimStrategy_TextL2408, 8 },
            { Strings.PatternedDimStrategy_TextL2409, 8 },
            { Strings.PatternedDimStrategy_TextL2410, 8 },
            { Strings.PatternedDimStrategy_TextL2411, 9 },
            { Strings.PatternedDimStrategy_TextL2412, 9 },
            { Strings.PatternedDimStrategy_TextL2413, 9 },
            { Strings.PatternedDimStrategy_TextL2414, 9 },
            { Strings.PatternedDimStrategy_TextL2415, 9 },
            { Strings.PatternedDimStrategy_TextL2416, 9 },
            { Strings.PatternedDimStrategy_TextL2417, 9 },
            { Strings.PatternedDimStrategy_TextL2418, 9 },
            { Strings.PatternedDimStrategy_TextL2419, 10 },
            { Strings.PatternedDimStrategy_TextL2420, 10 },
            { Strings.PatternedDimStrategy_TextL2421, 10 },
            { Strings.PatternedDimStrategy_TextL2422, 10 },
            { Strings.PatternedDimStrategy_TextL2423, 10 },
            { Strings.PatternedDimStrategy_TextL2424, 10 },
            { Strings.PatternedDimStrategy_TextL2425, 10 },
            { Strings.PatternedDimStrategy_TextL2426, 11 },
            { Strings.PatternedDimStrategy_TextL2427, 11 },
            { Strings.PatternedDimStrategy_TextL2428, 11 },
            { Strings.PatternedDimStrategy_TextL2429, 11 },
            { Strings.PatternedDimStrategy_TextL2430, 11 },
            { Strings.PatternedDimStrategy_TextL2431, 12 },
            { Strings.PatternedDimStrategy_TextL2432, 12 },
            { Strings.PatternedDimStrategy_TextL2433, 12 },
            { Strings.PatternedDimStrategy_TextL2434, 12 },
            { Strings.PatternedDimStrategy_TextL2435, 12 },
            { Strings.PatternedDimStrategy_TextL2436, 12 },
            { Strings.PatternedDimStrategy_TextL2437, 12 },
            { Strings.PatternedDimStrategy_TextL2438, 12 },
            { Strings.PatternedDimStrategy_TextL2439, 12 },
        };

        // Position-indexed canonical names for the OrdinalAliases above.
        // Index = position-1.
        private static readonly string[] OrdinalCanonicalNames = new[]
        {
            Strings.PatternedDimStrategy_TextL2440,
            Strings.PatternedDimStrategy_TextL2441,
            Strings.PatternedDimStrategy_TextL2442,
            Strings.PatternedDimStrategy_TextL2443,
            Strings.PatternedDimStrategy_TextL2444,
            Strings.PatternedDimStrategy_TextL2445,
            Strings.PatternedDimStrategy_TextL2446,
            Strings.PatternedDimStrategy_TextL2447,
            Strings.PatternedDimStrategy_TextL2448,
            Strings.PatternedDimStrategy_TextL2449,
            Strings.PatternedDimStrategy_TextL2450,
            Strings.PatternedDimStrategy_TextL2451
        };

        /// <summary>
        /// Find the position the user's input refers to (via the ordinal alias
        /// map), build the sibling-derived pattern, generate the synthesised
        /// name and verify that it exists. Only the CheckDimensionElement call
        /// is awaited.
        /// </summary>
        public async Task<List<ResolutionCandidate>> FindCandidates(
            Instance instance,
            string dimension,
            string hierarchy,
            string naturalText,
            IReadOnlyList<string> siblingMembers)
        {
            // The same list is returned on every exit, so callers get an empty list, never null,
            // when a guard below fails or no generated name exists.
            var candidates = new List<ResolutionCandidate>();

            // Hierarchy is not checked here; it is passed unchanged to the server call and into
            // each candidate.
            if (instance == null
                || string.IsNullOrEmpty(dimension)
                || string.IsNullOrEmpty(naturalText)
                || siblingMembers == null
                || siblingMembers.Count == 0)
                return candidates;

            // Pattern detection runs before the text is parsed, so siblings that fit no known
            // scheme end the call without the text being examined.
            var pattern = DetectPattern(siblingMembers);
            if (pattern == null)
                return candidates;

            // Step 1: figure out the position from the explicit ordinal-alias map.
            var position = TryFindOrdinalPosition(naturalText);
            // A null position means no token of the text is an ordinal alias, so there is no
            // position to build a name for.
            if (position == null)
                return candidates;

            // Step 2: synthesise the per-position element name from the pattern.
            foreach (var element in pattern.GenerateCandidates(position.Value, naturalText))
            {
                // Each name gets its own try, so an exception from one server call drops only that
                // name and the loop goes on with the rest.
                try
                {
                    // A non-empty result from the server is taken as proof that the synthesised
                    // element exists.
                    var found = await instance.CheckDimensionElement(dimension, hierarchy, element);
                    if (!string.IsNullOrEmpty(found))
                    {
                        // The candidate stores the synthesised name rather than the value the
                        // server returned. Every hit gets the same fixed score of 0.95, and the
                        // Reason text places the pattern's Name between two resource strings.
                        candidates.Add(new ResolutionCandidate
                        {
                            Element = element,
                            Dimension = dimension,
                            Hierarchy = hierarchy,
                            Score = 0.95,
                            Reason = Strings.PatternedDimStrategy_TextL2452 + pattern.Name + Strings.PatternedDimStrategy_TextL2453
                        });
                    }
                }
                catch
                {
                    // A failed lookup counts as no candidate; try the next synthesis option.
                    continue;
                }
            }

            // Each of the four patterns yields exactly one name, so the list holds at most one
            // entry.
            return candidates;
        }

        /// <summary>
        /// Look up the tokens of the natural text in the ordinal-alias map and
        /// return the position of the first match.
        /// </summary>
        private static int? TryFindOrdinalPosition(string naturalText)
        {
            // Repeats the caller's guard so the helper also returns null when called directly with
            // empty text.
            if (string.IsNullOrEmpty(naturalText))
                return null;

            // Lower-case and split into non-empty tokens.
            var normalised = Regex.Split(naturalText.ToLowerInvariant(), Strings.PatternedDimStrategy_TextL2455).Where(t => t.Length > 0).ToArray();

            // Splitting can leave empty strings where the text starts or ends with a delimiter,
            // and the filter above removes them. Tokens are tried left to right, so when the text
            // holds two ordinal words, the first one decides the position.
            foreach (var token in normalised)
            {
                // The accent-stripped form is looked up first and the raw lower-cased form second.
                // This lets an alias key match whether or not it is stored with diacritics, while
                // the map's comparer already ignores case.
                var normaliseToken = RemoveDiacritics(token);
                if (OrdinalAliases.TryGetValue(normaliseToken, out var pos))
                    return pos;
                // Also try the raw lower-cased token.
                if (OrdinalAliases.TryGetValue(token, out pos))
                    return pos;
            }

            // No token matched any alias key.
            return null;
        }

        /// <summary>
        /// Strip combining marks so 'Tháng' → 'Thang'. Required for lookups
        /// against ordinal aliases that carry diacritics.
        /// </summary>
        private static string RemoveDiacritics(string value) =>
            new string(value.Normalize(NormalizationForm.FormD)
                    .Where(c => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                    .ToArray())
                .Normalize(NormalizationForm.FormC);

        /// <summary>
        /// Inspect a sample of the dimension's loaded siblings and identify a
        /// supported pattern. Every sampled sibling must match the pattern's
        /// regex, and its suffix capture (if any) must be constant.
        /// </summary>
        private static IPattern DetectPattern(IReadOnlyList<string> siblings)
        {
            // Only the first five non-empty names are examined, so a later sibling that breaks the
            // scheme does not stop detection. Null and empty names are skipped before the five are
            // counted.
            var sample = siblings.Where(s => !string.IsNullOrEmpty(s)).Take(5).ToList();
            // Every sibling was null or empty, so there is nothing to infer a scheme from.
            if (sample.Count == 0)
                return null;

            // The four regexes are built on every call with case-insensitive matching. Their
            // patterns come from resource strings, and the capture group that TryMatchAll reads is
            // named by another resource string.
            var englishMonthRe = new Regex(Strings.PatternedDimStrategy_TextL2456, RegexOptions.IgnoreCase);
            var numericPeriodRe = new Regex(Strings.PatternedDimStrategy_TextL2457, RegexOptions.IgnoreCase);
            var quarterRe = new Regex(Strings.PatternedDimStrategy_TextL2458, RegexOptions.IgnoreCase);
            var weekRe = new Regex(Strings.PatternedDimStrategy_TextL2459, RegexOptions.IgnoreCase);

            // One out variable is reused by every TryMatchAll attempt; each attempt first resets
            // it to null, so a failed earlier attempt leaves no stale suffix behind.
            string suffix = null;

            // The order matters: the first regex that matches every sample wins, so a sample that
            // fits several schemes is read with the earliest one listed.
            if (TryMatchAll(sample, englishMonthRe, out suffix)) { return new EnglishMonthPattern { Suffix = suffix }; }
            if (TryMatchAll(sample, numericPeriodRe, out suffix)) { return new NumericMonthPattern { Suffix = suffix }; }
            if (TryMatchAll(sample, quarterRe, out suffix))       { return new QuarterPattern { Suffix = suffix }; }
            // WeekPattern has no Suffix, so any suffix captured by its regex is discarded and its
            // names carry only the canonical name.
            if (TryMatchAll(sample, weekRe, out suffix))          { return new WeekPattern(); }

            // No regex matched every sample, and the caller returns an empty list.
            return null;
        }

        /// <summary>
        /// True iff every sibling matches the regex and the optional
        /// suffix capture (if present) is identical across all samples.
        /// </summary>
        private static bool TryMatchAll(List<string> samples, Regex re, out string suffix)
        {
            // Starts null so that the first sample with a successful suffix group sets the
            // reference value.
            suffix = null;
            foreach (var s in samples)
            {
                var m = re.Match(s);
                if (!m.Success) return false;
                // A sample whose suffix group did not take part in the match is skipped for the
                // comparison, so suffixed and unsuffixed names can pass together. For example,
                // suffixes "A", none, "A" give true with suffix "A", while "A" then "B" gives
                // false.
                if (m.Groups[Strings.PatternedDimStrategy_TextL2461].Success)
                {
                    var thisSuffix = m.Groups[Strings.PatternedDimStrategy_TextL2461].Value;
                    if (suffix == null) { suffix = thisSuffix; continue; }
                    // The comparison is ordinal and case-sensitive even though the regex ignores
                    // case, so suffixes that differ only in letter case reject the pattern.
                    if (suffix != thisSuffix) return false;     // suffix mismatch ⇒ not this pattern
                }
            }
            // If no sample captured a suffix, suffix is still null here. Names built from it then
            // end with nothing after the separator, because concatenating null in C# adds an empty
            // string.
            return true;
        }

        // ─── pattern strategies ──────────────────────────────────────────────

        /// <summary>
        /// Yields candidate synthesised element names for a requested position.
        /// Each pattern knows its own naming convention.
        /// </summary>
        private interface IPattern
        {
            /// <summary>
            /// This text is inserted into each candidate's Reason.
            /// </summary>
            string Name { get; }
            /// <summary>
            /// The position is 1-based. Coming from the alias map, it always lies between 1 and 12,
            /// which matches the twelve entries of OrdinalCanonicalNames, so position - 1 is a
            /// valid index. None of the four patterns reads naturalText.
            /// </summary>
            IEnumerable<string> GenerateCandidates(int position, string naturalText);
        }

        /// <summary>
        /// DetectPattern sets Suffix once from the sampled siblings, and it may be null.
        /// </summary>
        private class EnglishMonthPattern : IPattern
        {
            public string Suffix;
            public string Name => Strings.PatternedDimStrategy_TextL2463;
            public IEnumerable<string> GenerateCandidates(int position, string naturalText)
            {
                // Position 3 reads index 2, the third canonical name, which the next line joins to
                // the suffix with a separator resource string.
                var month = OrdinalCanonicalNames[position - 1];
                // Because of yield return, this runs lazily: the name is built only when the loop
                // in FindCandidates asks for it.
                yield return month + Strings.PatternedDimStrategy_TextL2464 + Suffix;
            }
        }

        private class NumericMonthPattern : IPattern
        {
            public string Suffix;
            /// <summary>
            /// Uses the same separator as EnglishMonthPattern, so both produce the canonical name,
            /// the separator and the suffix, and differ only in the regex that selected them and in
            /// their Name.
            /// </summary>
            public string Name => Strings.PatternedDimStrategy_TextL2465;
            public IEnumerable<string> GenerateCandidates(int position, string naturalText)
            {
                yield return OrdinalCanonicalNames[position - 1] + Strings.PatternedDimStrategy_TextL2464 + Suffix;
            }
        }

        private class QuarterPattern : IPattern
        {
            public string Suffix;
            public string Name => Strings.PatternedDimStrategy_TextL2466;
            public IEnumerable<string> GenerateCandidates(int position, string naturalText)
            {
                // No separator is used here: the suffix is appended directly to the canonical
                // name.
                yield return OrdinalCanonicalNames[position - 1] + Suffix;
            }
        }

        private class WeekPattern : IPattern
        {
            public string Name => Strings.PatternedDimStrategy_TextL2471;
            public IEnumerable<string> GenerateCandidates(int position, string naturalText)
            {
                // Only the canonical name for the position is returned, with nothing appended.
                yield return OrdinalCanonicalNames[position - 1];
            }
        }
    }
}
