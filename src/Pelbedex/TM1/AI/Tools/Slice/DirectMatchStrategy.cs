using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Pelbedex.TM1.API;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    /// <summary>
    /// Cheapest strategy: pull the full hierarchy and score by case-insensitive containment
    /// against element names, plus any matching attribute value.
    /// </summary>
    public class DirectMatchStrategy : IResolveStrategy
    {
        public async Task<List<ResolutionCandidate>> FindCandidates(
            Instance instance, string dimension, string hierarchy, string naturalText,
            IReadOnlyList<string> siblingMembers)
        {
            var results = new List<ResolutionCandidate>();
            // Empty input returns an empty list, never null. The hierarchy may be null or empty
            // here and is passed on unchanged.
            if (instance == null || string.IsNullOrEmpty(dimension) || string.IsNullOrWhiteSpace(naturalText))
            {
                return results;
            }

            Element[] elements;
            try
            {
                // A null response is treated as an empty hierarchy.
                elements = await instance.GetHierarchyElements(dimension, hierarchy) ?? new Element[0];
            }
            catch
            {
                // A failed hierarchy fetch gives an empty list instead of an exception, the same
                // result as no matches.
                return results;
            }

            // When other members are present in the same selection, strong candidates get a small boost.
            int? preferredType = IsConsolidation(elements, siblingMembers);

            // Only the user's text is trimmed. Member names and attribute values are compared as
            // stored.
            string target = naturalText.Trim();
            foreach (Element element in elements)
            {
                if (element == null || string.IsNullOrEmpty(element.Name)) continue;

                double best = 0;
                string bestReason = null;
                string aliasValue = null;

                // Name match
                if (TryScore(element.Name, target, out double nameScore, out string nameReason) && nameScore > best)
                {
                    best = nameScore;
                    bestReason = Resources.Content.slice_resolve_reason_name + nameReason;
                }

                // Attribute / alias match — the "Description" attribute is used as the caption and is
                // weighted slightly higher than other attributes.
                if (element.Attributes != null && element.Attributes.Count > 0)
                {
                    if (element.Attributes.TryGetValue(Resources.Content.model_placeholder_description, out var descValue))
                    {
                        // The caption comes from Description whether or not Description matched. A
                        // member found only by name still carries its caption.
                        aliasValue = descValue;
                    }

                    foreach (var kv in element.Attributes)
                    {
                        if (string.IsNullOrEmpty(kv.Value)) continue;
                        if (TryScore(kv.Value, target, out double attrScore, out string attrReason))
                        {
                            // Attribute hits rank just under the same kind of name hit. An exact
                            // Description is 0.98, another exact attribute 0.92, and a Description
                            // prefix 0.833. The strict comparison keeps the name result when
                            // scores tie.
                            double reinforced = attrScore * (kv.Key == Resources.Content.model_placeholder_description ? 0.98 : 0.92);
                            if (reinforced > best)
                            {
                                best = reinforced;
                                bestReason = kv.Key + Resources.Content.slice_resolve_reason_attr_sep + attrReason;
                            }
                        }
                    }
                }

                // Members with no match of any kind are left out of the results entirely.
                if (best <= 0) continue;

                // Reinforce strong matches when a preferred type is known.
                if (preferredType.HasValue && element.Attributes != null && preferredType.Value == 0 && best >= 0.7)
                {
                    best = Math.Min(1.0, best + 0.05);
                }

                results.Add(new ResolutionCandidate
                {
                    Element = element.Name,
                    Caption = aliasValue,
                    Dimension = dimension,
                    Hierarchy = hierarchy,
                    Score = best,
                    Reason = bestReason ?? Resources.Content.slice_resolve_reason_name,
                });
            }

            return results;
        }

        /// <summary>
        /// Scores how strongly <paramref name="candidate"/> matches <paramref name="target"/>.
        /// Returns the score and a short reason tag.
        /// </summary>
        private static bool TryScore(string candidate, string target, out double score, out string reason)
        {
            score = 0;
            reason = null;
            if (string.IsNullOrEmpty(candidate)) return false;

            // Exact (case insensitive)
            if (string.Equals(candidate, target, StringComparison.OrdinalIgnoreCase))
            {
                score = 1.0;
                reason = Resources.Content.slice_resolve_reason_exact;
                return true;
            }

            // Candidate starts with target
            if (candidate.StartsWith(target, StringComparison.OrdinalIgnoreCase))
            {
                score = 0.85;
                reason = Resources.Content.slice_resolve_reason_prefix;
                return true;
            }

            // Candidate contains target; a match at a word boundary scores higher.
            var idx = candidate.IndexOf(target, StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
            {
                // Boundary means the character before the hit is not a letter or digit. Example:
                // "NY" inside "Sales-NY" scores 0.75, but inside "SalesNY" it scores 0.6.
                bool boundary = idx == 0 || !char.IsLetterOrDigit(candidate[idx - 1]);
                score = boundary ? 0.75 : 0.6;
                reason = boundary ? Resources.Content.slice_resolve_reason_contains_b : Resources.Content.slice_resolve_reason_contains;
                return true;
            }

            // Last-ditch: bigram similarity for one-character typos. Only fires when the target is
            // short (≤ 24 chars) AND the candidate is short (≤ 32 chars), to keep free-form fields
            // from hijacking the match.
            if (target.Length >= 3 && target.Length <= 24 && candidate.Length <= 32)
            {
                double jaccard = Jaccard(candidate, target);
                if (jaccard >= 0.85)
                {
                    // Halving keeps every fuzzy hit at 0.5 or below, under any containment score.
                    // It also stays under the 0.7 boost threshold in FindCandidates. Example: 0.93
                    // becomes about 0.47.
                    score = jaccard * 0.5;
                    reason = Resources.Content.slice_resolve_reason_fuzzy;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Cheap two-character n-gram similarity. Good enough for catching one-character
        /// substitutions without pulling in a full Levenshtein implementation.
        /// </summary>
        private static double Jaccard(string a, string b)
        {
            a = a.ToLowerInvariant();
            b = b.ToLowerInvariant();
            if (a == b) return 1.0;
            // Strings under two characters have no bigrams. Returning here also keeps the divisor
            // above zero, since two one-character strings would give (0 + 0).
            if (a.Length < 2 || b.Length < 2) return 0;

            var aGrams = new HashSet<string>();
            for (int i = 0; i < a.Length - 1; i++) aGrams.Add(a.Substring(i, 2));
            int shared = 0;
            for (int i = 0; i < b.Length - 1; i++)
            {
                if (aGrams.Contains(b.Substring(i, 2))) shared++;
            }
            // Dice-style ratio of shared bigrams, counted over b's bigrams. Example: "forecast" (7
            // bigrams) vs "forecasts" (8 bigrams) share 7, giving 2*7/15 ≈ 0.93.
            return 2.0 * shared / ((a.Length - 1) + (b.Length - 1));
        }

        /// <summary>
        /// Returns 0 when there are sibling members, otherwise null.
        /// </summary>
        private static int? IsConsolidation(Element[] elements, IReadOnlyList<string> siblingMembers)
        {
            // A null or empty sibling list means no preference, which turns the score boost off.
            if (siblingMembers == null || siblingMembers.Count == 0) return null;
            return 0;
        }
    }
}
