/*
 * The parts of an MDX SELECT statement: the WITH clauses, each axis with its set factors (the
 * operands of a top-level crossjoin "*"), the FROM cube and the members of the WHERE tuple. The
 * text is split only where brackets, quotes, parentheses and braces are closed, so names and
 * nested expressions stay whole.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Pelbedex.TM1.API
{
    public class MDXParserResponse
    {
        public List<MDXParserWith> With { get; set; } = new List<MDXParserWith>();

        public MDXParserSelect Select { get; set; } = new MDXParserSelect();

        public string From { get; set; }

        public List<MDXParserWhere> Where { get; set; } = new List<MDXParserWhere>();

        private static readonly Regex NonEmpty = new Regex(@"^NON\s+EMPTY\b", RegexOptions.IgnoreCase);

        internal static MDXParserResponse Parse(string mdx)
        {
            var text = (mdx ?? "").Trim();
            int select = FindTop(text, 0, "SELECT");
            int from = select < 0 ? -1 : FindTop(text, select, "FROM");
            if (from < 0)
            {
                throw new FormatException("The MDX statement has no SELECT ... FROM.");
            }
            int where = FindTop(text, from, "WHERE");
            var result = new MDXParserResponse();

            var with = text.Substring(0, select).Trim();
            if (with.Length > 0)
            {
                var starts = new List<int>();
                for (int i = FindTop(with, 0, "MEMBER", "SET"); i >= 0; i = FindTop(with, i + 1, "MEMBER", "SET"))
                {
                    starts.Add(i);
                }
                for (int k = 0; k < starts.Count; k++)
                {
                    int end = k + 1 < starts.Count ? starts[k + 1] : with.Length;
                    result.With.Add(new MDXParserWith { Clause = with.Substring(starts[k], end - starts[k]).Trim() });
                }
            }

            foreach (var piece in SplitTop(text.Substring(select + 6, from - select - 6), ","))
            {
                var clause = piece.Trim();
                int on = -1;
                for (int i = FindTop(clause, 0, "ON"); i >= 0; i = FindTop(clause, i + 1, "ON"))
                {
                    on = i;
                }
                var set = (on < 0 ? clause : clause.Substring(0, on)).Trim();
                var axis = new MDXParserAxis { Clause = clause, AxisName = on < 0 ? "" : clause.Substring(on + 2).Trim(), IsNonEmpty = NonEmpty.IsMatch(set) };
                set = NonEmpty.Replace(set, "").Trim();
                int properties = FindTop(set, 0, "DIMENSION", "PROPERTIES");
                if (properties >= 0)
                {
                    set = set.Substring(0, properties);
                }
                axis.Sets = SplitTop(set, "*").Select(s => new MDXParserSet { Clause = s.Trim() }).ToList();
                result.Select.Axes.Add(axis);
            }

            result.From = text.Substring(from + 4, (where < 0 ? text.Length : where) - from - 4).Trim();

            if (where >= 0)
            {
                var tuple = text.Substring(where + 5).Trim();
                if (tuple.StartsWith("(") && FindTop(tuple, 1, ")") == tuple.Length - 1)
                {
                    tuple = tuple.Substring(1, tuple.Length - 2);
                }
                foreach (var piece in SplitTop(tuple, ","))
                {
                    var parts = MemberHelper.SplitMDXName(piece);
                    result.Where.Add(new MDXParserWhere
                    {
                        Clause = piece.Trim(),
                        Dimension = parts.FirstOrDefault(),
                        Hierarchy = parts.Length > 2 ? parts[1] : null,
                        Element = parts.Length > 1 ? parts[parts.Length - 1] : null,
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Position of the next token (a keyword matched as a whole word in any case, or a single
        /// character) that stands outside brackets, quotes, parentheses and braces; -1 if none.
        /// </summary>
        private static int FindTop(string text, int start, params string[] tokens)
        {
            int depth = 0;
            for (int i = start; i < text.Length; i++)
            {
                char c = text[i];
                if (depth == 0 && tokens.Any(t => IsAt(text, i, t))) return i;
                if (c == '[') i = Close(text, i, ']');
                else if (c == '"' || c == '\'') i = Close(text, i, c);
                else if (c == '(' || c == '{') depth++;
                else if (c == ')' || c == '}') depth--;
            }
            return -1;
        }

        private static bool IsAt(string text, int i, string token)
        {
            if (!char.IsLetter(token[0])) return text[i] == token[0];
            return string.Compare(text, i, token, 0, token.Length, StringComparison.OrdinalIgnoreCase) == 0
                && (i == 0 || !IsWordChar(text[i - 1]))
                && (i + token.Length == text.Length || !IsWordChar(text[i + token.Length]));
        }

        private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

        /// <summary>
        /// Index of the quote or bracket that closes the one at start; a doubled one is escaped.
        /// </summary>
        private static int Close(string text, int start, char close)
        {
            for (int i = start + 1; i < text.Length; i++)
            {
                if (text[i] != close) continue;
                if (i + 1 < text.Length && text[i + 1] == close) i++;
                else return i;
            }
            return text.Length - 1;
        }

        private static List<string> SplitTop(string text, string token)
        {
            var pieces = new List<string>();
            int from = 0;
            for (int i = FindTop(text, 0, token); i >= 0; i = FindTop(text, from, token))
            {
                pieces.Add(text.Substring(from, i - from));
                from = i + 1;
            }
            pieces.Add(text.Substring(from));
            return pieces;
        }
    }

    public class MDXParserWith
    {
        public string Clause { get; set; }
    }

    public class MDXParserSelect
    {
        public List<MDXParserAxis> Axes { get; set; } = new List<MDXParserAxis>();
    }

    public class MDXParserAxis
    {
        /// <summary>
        /// What follows ON: COLUMNS, ROWS, 0, AXIS(1) ...
        /// </summary>
        public string AxisName { get; set; }

        /// <summary>
        /// The whole axis text, from NON EMPTY to the axis name.
        /// </summary>
        public string Clause { get; set; }

        public bool IsNonEmpty { get; set; }

        public List<MDXParserSet> Sets { get; set; }
    }

    public class MDXParserSet
    {
        public string Clause { get; set; }
    }

    public class MDXParserWhere
    {
        public string Clause { get; set; }

        public string Dimension { get; set; }

        public string Hierarchy { get; set; }

        public string Element { get; set; }
    }
}
