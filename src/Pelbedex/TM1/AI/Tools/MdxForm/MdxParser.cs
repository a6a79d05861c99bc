/*
 * Converts an MDX statement into an MdxQuery for form composition in two stages. ParseAsync has
 * the server check the statement, refuses drill-tracing requests, then runs the server parser on a
 * worker thread and passes the parse and the check's axis roles to FromParser. FromParser maps
 * each parsed axis to columns or rows by ordinal, pairs each set factor with the checked hierarchy
 * at the same position, and turns WHERE members into headers. Every refusal comes back as a null
 * query with a reason string rather than an exception.
 */
namespace Pelbedex.TM1.AI.Tools.MdxForm
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using Pelbedex.TM1.API;

    /// <summary>
    /// Turns MDX into form structure. Structure comes from the server parse;
    /// the axis roles come from the server check result, never from name guessing.
    /// </summary>
    public static class MdxParser
    {
        /// <summary>
        /// Recognises an axis clause headed by TOPCOUNT or BOTTOMCOUNT over a braced set and ending
        /// in ON 0 or ON COLUMNS; group 1 is the optional leading NON EMPTY text, so a match
        /// without it yields an empty string.
        /// </summary>
        private static readonly Regex TopCountColumnsHead = new Regex(
            @"(NON\s+EMPTY\s+)?(BOTTOM|TOP)COUNT\s*\(\s*\{(.*)\}\s*,\s*(\d+)\s*,\s*(.+)\)\s+ON\s+(0|COLUMNS)\s*$",
            RegexOptions.Singleline | RegexOptions.IgnoreCase);

        /// <summary>
        /// Matches DRILLDOWN TRACING as whole words in any letter case, with an optional SEND
        /// before it and an optional parenthesised token after it.
        /// </summary>
        private static readonly Regex SendTracingModifier = new Regex(
            @"\b(SEND\s+)?(DRILLDOWN\s+TRACING)(\s*\(\S+\))?", RegexOptions.IgnoreCase);

        /// <summary>The LLM's MDX → form structure through the server parser.</summary>
        public static async Task<ParsedForm> ParseAsync(Instance instance, string mdx)
        {
            // The check runs first, so a server rejection is reported before any other test; its
            // Axes list is what later assigns the axis roles.
            var check = await MdxTm1.CheckAsync(instance, mdx);
            if (check.Error != null)
            {
                return new ParsedForm { Check = check, RawReason = "TM1 rejected the MDX: " + check.Error };
            }

            // A null statement is tested as empty text so the pattern match cannot throw.
            if (MdxParser.SendTracingModifier.IsMatch(mdx ?? string.Empty))
            {
                return new ParsedForm
                {
                    Check = check,
                    RawReason = "SEND DRILLDOWN TRACING is TM1's native-drill servlet path, not a form data request",
                };
            }

            MDXParserResponse parsed;
            try
            {
                // The parser call is synchronous, so it is moved onto the thread pool and awaited.
                parsed = await Task.Run(() => instance.ParseMDX(mdx));
            }
            catch (Exception ex)
            {
                // Only the message is reported; structural failures get no detail.
                var reason = MdxTm1.Message(ex);
                // A message that is empty, starts with ApiException or ends with (request) counts
                // as structural and only the generic sentence is kept; any other message is
                // appended after a colon.
                var structural = reason.Length == 0 || reason.StartsWith("ApiException")
                    || reason.EndsWith("(request)");
                return new ParsedForm
                {
                    Check = check,
                    RawReason = "The TM1 MDX parser did not accept the statement"
                        + (structural ? string.Empty : ": " + reason + "."),
                };
            }

            // Check travels with every result, including one whose Query is null because
            // FromParser refused the structure.
            var query = FromParser(parsed, check.Axes, out var raw);
            return new ParsedForm { Check = check, Query = query, RawReason = raw };
        }

        /// <summary>
        /// Lifts the server parse into an MdxQuery whose set segments are taken
        /// verbatim; the factor count comes from the parsed axis sets.
        /// </summary>
        public static MdxQuery FromParser(
            MDXParserResponse parsed, IList<MdxAxisInfo> axes, out string rawReason)
        {
            rawReason = null;
            if (parsed == null || parsed.Select == null || parsed.Select.Axes == null)
            {
                rawReason = "The MDX parser returned no axis structure.";
                return null;
            }

            // Any count other than two, such as a lone COLUMNS axis or an added third axis, is
            // refused with the count in the reason.
            if (parsed.Select.Axes.Count != 2)
            {
                rawReason = "Form composition needs exactly two axes (COLUMNS and ROWS); the statement has "
                    + parsed.Select.Axes.Count + ".";
                return null;
            }

            var query = new MdxQuery { Cube = MdxText.Unbracket(parsed.From) };
            if (parsed.With != null)
            {
                query.WithClauses.AddRange(
                    parsed.With.Where(w => w != null && !string.IsNullOrWhiteSpace(w.Clause))
                        .Select(w => w.Clause.Trim()));
            }

            foreach (var axis in parsed.Select.Axes)
            {
                int ordinal = AxisOrdinal(axis.AxisName);
                // The role must exist in the check result under the same ordinal; an unrecognised
                // name gives -1, a missing role gives null, and either ends the parse.
                MdxAxisInfo info = axes == null ? null : axes.FirstOrDefault(a => a.Ordinal == ordinal);
                if (ordinal < 0 || info == null)
                {
                    rawReason = "Axis " + axis.AxisName
                        + " does not correspond to a form axis role (server acknowledged no such role).";
                    return null;
                }

                var sets = axis.Sets ?? new List<MDXParserSet>();
                // Factors pair with hierarchies by position, so a rows axis built from two
                // crossjoined sets needs exactly two checked hierarchies: set 0 takes hierarchy 0
                // and set 1 takes hierarchy 1.
                if (sets.Count == 0 || sets.Count != info.Hierarchies.Count)
                {
                    rawReason = "The axis set factors do not match the declared hierarchy count.";
                    return null;
                }

                var target = ordinal == 0 ? query.Columns : query.Rows;
                for (int i = 0; i < sets.Count; i++)
                {
                    target.Add(new MdxFactor
                    {
                        Dimension = info.Hierarchies[i].Dimension,
                        Hierarchy = info.Hierarchies[i].Hierarchy,
                        Set = sets[i].Clause, // verbatim segment text
                    });
                }

                var clause = (axis.Clause ?? string.Empty).Trim();
                // The textual NON EMPTY prefix sets the bad-tuple flag, while the parser's
                // IsNonEmpty sets the non-empty flag, so the two are recorded separately.
                bool lead = clause.StartsWith("NON EMPTY", StringComparison.OrdinalIgnoreCase);
                var withProps = MdxParser.TopCountColumnsHead.Match(clause);
                if (ordinal == 0)
                {
                    query.NonEmptyColumns = axis.IsNonEmpty;
                    query.IgnoreBadTuplesColumns = lead;
                    if (withProps.Success)
                    {
                        query.ColumnsProperties = withProps.Groups[1].Value.Trim();
                    }
                }
                else
                {
                    query.NonEmptyRows = axis.IsNonEmpty;
                    query.IgnoreBadTuplesRows = lead;
                    if (withProps.Success)
                    {
                        query.RowsProperties = withProps.Groups[1].Value.Trim();
                    }
                }
            }

            // Two axes can still leave one side empty when both names resolve to the same ordinal,
            // for example COLUMNS and AXIS0.
            if (query.Columns.Count == 0 || query.Rows.Count == 0)
            {
                rawReason = "Form composition needs a COLUMNS axis and a ROWS axis.";
                return null;
            }

            foreach (var filter in parsed.Where ?? new List<MDXParserWhere>())
            {
                var segments = MdxText.MemberParts(filter.Clause);
                // The server's element name wins, with underscores turned to spaces; otherwise the
                // last part of the member path is used, and a clause MemberParts cannot split
                // leaves no element.
                var element = !string.IsNullOrEmpty(filter.Element)
                    ? filter.Element.Replace("_", " ")
                    : (segments != null ? segments[segments.Count - 1] : null);
                if (string.IsNullOrEmpty(filter.Dimension) || string.IsNullOrEmpty(element))
                {
                    rawReason = "Unsupported WHERE clause shape (need a member or tuple of members).";
                    return null;
                }

                // The hierarchy falls back to the dimension name when the parser gives none, and
                // both get underscores replaced by spaces.
                query.Headers.Add(new MdxHeader
                {
                    Dimension = filter.Dimension.Replace("_", " "),
                    Hierarchy = (string.IsNullOrEmpty(filter.Hierarchy) ? filter.Dimension : filter.Hierarchy)
                        .Replace("_", " "),
                    Element = element,
                    Clause = filter.Clause,
                });
            }

            return query;
        }

        private static int AxisOrdinal(string name)
        {
            // Names are trimmed, upper-cased and stripped of spaces, so " Axis 0 " becomes AXIS0
            // and maps to 0; anything unrecognised returns -1.
            var key = (name ?? string.Empty).Trim().ToUpperInvariant().Replace(" ", string.Empty);
            if (key == "COLUMNS" || key == "AXIS0" || key == "0")
            {
                return 0;
            }

            if (key == "ROWS" || key == "AXIS1" || key == "1")
            {
                return 1;
            }

            return -1;
        }
    }
}
