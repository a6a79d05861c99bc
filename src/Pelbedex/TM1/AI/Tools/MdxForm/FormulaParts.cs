/*
 * Takes apart and rebuilds the text of cell formulas: the arguments of a single function call, the
 * terms of an & concatenation, and double-quoted literals. All splitting goes through SplitTop. It
 * ignores separators inside quoted text and inside parentheses or braces, and it skips quoted runs
 * with EndOfString, where a doubled quote is an escape. Only a leading equals sign is removed before
 * parsing, and ReplaceCallArg writes its result with the equals sign again.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Pelbedex.TM1.AI.Tools.MdxForm
{
    //   dissection of the cell formulas the form writes, and reads back:
    //   calls, concatenations and quoted string literals
    public static class FormulaParts
    {
        //   arguments of a plain call, or null when the text is not that call
        public static List<string> CallArgs(string formula, string function)
        {
            string body = Unbrace(formula);

            // The name is matched as a case-insensitive prefix. A longer name such as SUBNMX is
            // then refused, because the next non-space character must be an opening parenthesis.
            if (!body.StartsWith(function, System.StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            int open = function.Length;

            while (open < body.Length && char.IsWhiteSpace(body[open]))
            {
                open++;
            }

            if (open >= body.Length || body[open] != '(' || body[body.Length - 1] != ')')
            {
                return null;
            }

            // The parenthesis that opens the arguments must close at the very last character, so
            // text such as F(a) & F(b) is refused. For example, SUBNM("x", "y") yields the two
            // quoted arguments as text.
            if (MatchingParen(body, open) != body.Length - 1)
            {
                return null;
            }

            return SplitTop(body.Substring(open + 1, body.Length - open - 2), ',');
        }

        //   replaces one argument of a call, keeping the others; null when the
        //   text is not that call
        public static string ReplaceCallArg(string formula, string function, int index, string value)
        {
            List<string> args = CallArgs(formula, function);

            if (args == null || index < 0)
            {
                return null;
            }

            // Missing arguments are padded with empty strings. Replacing index 3 of a call a, b
            // gives a, b, an empty argument, then value.
            while (args.Count <= index)
            {
                args.Add(string.Empty);
            }

            args[index] = value;

            string body = Unbrace(formula);

            // The function name keeps its casing from the formula, and arguments are rejoined with
            // ", ", so their original spacing is not kept.
            return "=" + body.Substring(0, function.Length) + "("
                + string.Join(", ", args) + ")";
        }

        //   the parts of a & f1 & f2 ... formula, braces off
        public static List<string> Concat(string formula)
        {
            // Example: =A1 & B2 yields A1 and B2. An & inside a quoted literal or parentheses does
            // not split.
            return SplitTop(Unbrace(formula), '&');
        }

        //   the text of a double-quoted term, "" unescaped; null when not a literal
        public static string StringLiteral(string token)
        {
            string t = (token ?? string.Empty).Trim();

            if (t.Length < 2 || t[0] != '"' || t[t.Length - 1] != '"')
            {
                return null;
            }

            string inner = t.Substring(1, t.Length - 2);
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < inner.Length; i++)
            {
                // A doubled quote becomes one quote, and a lone quote inside returns null. For
                // example, "a""b" gives a"b, while "a"b" gives null.
                if (inner[i] == '"')
                {
                    if (i + 1 < inner.Length && inner[i + 1] == '"')
                    {
                        sb.Append('"');
                        i++;

                        continue;
                    }

                    return null;
                }

                sb.Append(inner[i]);
            }

            return sb.ToString();
        }

        public static string Quote(string text)
        {
            // Inverse of StringLiteral: inner quotes are doubled and null is written as an empty
            // literal.
            return "\"" + (text ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }

        public static bool IsCellRef(string token)
        {
            return CellRef.IsMatch((token ?? string.Empty).Trim());
        }

        /// <summary>
        /// Matches only uppercase letters followed by digits, with no $ signs. AB12 matches, while
        /// a1 and $A$1 do not.
        /// </summary>
        private static readonly Regex CellRef = new Regex("^[A-Z]{1,3}[0-9]{1,6}$");

        private static string Unbrace(string formula)
        {
            string body = (formula ?? string.Empty).Trim();

            // Only a leading equals sign is removed; anything at the end is left in place.
            if (!body.StartsWith("="))
            {
                return body;
            }

            return body.Substring(1).Trim();
        }

        private static List<string> SplitTop(string text, char separator)
        {
            List<string> parts = new List<string>();
            StringBuilder current = new StringBuilder();
            int depth = 0;

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];

                // Quoted runs are copied whole, so a separator or bracket inside a literal neither
                // splits nor changes depth.
                if (c == '"' || c == '\'')
                {
                    int end = EndOfString(text, i, c);
                    current.Append(text, i, end - i);
                    i = end - 1;

                    continue;
                }

                // Parentheses and braces share one depth counter, and a split happens only at
                // depth zero.
                if (c == '(' || c == '{')
                {
                    depth++;
                }
                else if (c == ')' || c == '}')
                {
                    depth--;
                }

                if (c == separator && depth == 0)
                {
                    parts.Add(current.ToString().Trim());
                    current.Clear();

                    continue;
                }

                current.Append(c);
            }

            // The last part is always added, so text without a separator gives one part and empty
            // text gives one empty part.
            parts.Add(current.ToString().Trim());

            return parts;
        }

        private static int EndOfString(string s, int start, char quote)
        {
            int i = start + 1;

            while (i < s.Length)
            {
                if (s[i] == quote)
                {
                    // A doubled quote is an escape and does not end the string. An unterminated
                    // string runs to the end of the text.
                    if (i + 1 < s.Length && s[i + 1] == quote)
                    {
                        i += 2;

                        continue;
                    }

                    return i + 1;
                }

                i++;
            }

            return s.Length;
        }

        private static int MatchingParen(string s, int open)
        {
            int depth = 0;

            // Returns the index where the depth first returns to zero, or -1 when the bracket
            // never closes.
            for (int i = open; i < s.Length; i++)
            {
                char c = s[i];

                if (c == '"' || c == '\'')
                {
                    i = EndOfString(s, i, c) - 1;

                    continue;
                }

                if (c == '(' || c == '{')
                {
                    depth++;
                }
                else if (c == ')' || c == '}')
                {
                    depth--;

                    if (depth == 0)
                    {
                        return i;
                    }
                }
            }

            return -1;
        }
    }
}
