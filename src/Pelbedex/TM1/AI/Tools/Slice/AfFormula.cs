using System;
using System.Collections.Generic;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    /// <summary>
    /// String-based helpers for editing two TM1 formula dialects:
    ///   - SUBNM():              SUBNM("<cube>","<name>",<sub>,'elem','alias')
    ///   - TM1RPTROW/TM1RPTCOL:  TM1RPTROW("<cube>","<dim>",<sub>,<crit>,'...')
    /// Arguments are split only at top-level commas outside double quotes.
    /// </summary>
    public static class AfFormula
    {
        private const string csl = @"TM1RPTTITLE(";

        /// <summary>Replace the element name (and optionally the alias) inside SUBNM(...).</summary>
        public static string ReplaceSubnmElement(string subnmFormula, string newElement, string newAlias)
        {
            if (string.IsNullOrEmpty(subnmFormula)) return subnmFormula;
            int open = subnmFormula.IndexOf('(');
            // Uses the last ")" so trailing nested calls stay inside the argument body.
            int close = subnmFormula.LastIndexOf(')');
            if (open < 0 || close <= open) return subnmFormula;
            var args = SplitTopLevel(subnmFormula.Substring(open + 1, close - open - 1));
            if (args.Count < 3) return subnmFormula;
            // Slot 2 is the element; the element and alias are wrapped in double quotes as given,
            // with no escaping.
            args[2] = "\"" + newElement + "\"";
            if (newAlias != null)
            {
                var a = "\"" + newAlias + "\"";
                // With only three arguments the alias is appended as a fourth instead of
                // overwriting.
                if (args.Count >= 4) args[3] = a; else args.Add(a);
            }
            // Text before the first "(" is kept; anything after the last ")" is dropped.
            return subnmFormula.Substring(0, open) + "(" + string.Join(",", args) + ")";
        }

        /// <summary>
        /// Map a view's TM1RPTTITLE entries in one scan (cell like "C2" → name argument;
        /// a later entry for the same cell wins).
        /// </summary>
        public static Dictionary<string, string> ExtractTitleCellRefs(string viewFormula)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(viewFormula)) return map;
            int i = 0;
            while (i < viewFormula.Length)
            {
                int start = viewFormula.IndexOf(csl, i, StringComparison.OrdinalIgnoreCase);
                if (start < 0) break;
                // Points at the "(" that ends the matched prefix, so ClosingParen starts at depth
                // zero on that parenthesis.
                int open = start + csl.Length - 1;
                int close = ClosingParen(viewFormula, open);
                if (close < 0) break;
                // Scanning resumes after this call's ")", so nested or repeated title calls are
                // each read once.
                i = close + 1;
                var args = SplitTopLevel(viewFormula.Substring(open + 1, close - open - 1));
                if (args.Count >= 2)
                {
                    // Only arguments with a ":" yield a cell; others give null and are skipped
                    // below.
                    string cell = Unq(args[0]);
                    string name = args[1].Trim();
                    // Keys ignore case, so "c2" and "C2" are one entry and the later one
                    // overwrites.
                    if (!string.IsNullOrEmpty(cell) && !string.IsNullOrEmpty(name)) map[cell] = name;
                }
            }
            return map;
        }

        /// <summary>From a "prefix:cell" argument, return its cell ref ("C2").</summary>
        private static string Unq(string a)
        {
            if (a == null) return null;
            var parts = a.Replace("\"", "").Trim().Split(':');
            return parts.Length < 2 ? null : parts[1].Trim();
        }

        private static int ClosingParen(string s, int open)
        {
            int depth = 0;
            bool inStr = false;
            for (int j = open; j < s.Length; j++)
            {
                var c = s[j];
                // Quoted parentheses are skipped so a name containing ")" does not close the call
                // early.
                if (c == '"') { inStr = !inStr; continue; }
                if (inStr) continue;
                if (c == '(') depth++;
                else if (c == ')') { depth--; if (depth == 0) return j; }
            }
            // An unbalanced call returns -1, and the title scan stops there rather than guessing
            // an end.
            return -1;
        }

        // ---------------------------------------------------------------- TM1RPTROW / TM1RPTCOL

        /// <summary>
        /// Split top-level (non-quoted) arguments of a function call, e.g.
        /// TM1RPTROW("cube","dim",0,crit,'a','b') -> [cube,dim,0,crit,'a','b'].
        /// </summary>
        public static List<string> SplitRptArgs(string rptFormula)
        {
            if (string.IsNullOrEmpty(rptFormula)) return new List<string>();
            int open = rptFormula.IndexOf('(');
            int close = rptFormula.LastIndexOf(')');
            if (open < 0 || close <= open) return new List<string>();
            return SplitTopLevel(rptFormula.Substring(open + 1, close - open - 1));
        }

        private static List<string> SplitTopLevel(string body)
        {
            var parts = new List<string>();
            if (body == null) return parts;
            int depth = 0; bool inStr = false; int start = 0;
            for (int i = 0; i < body.Length; i++)
            {
                var c = body[i];
                // A double quote toggles string mode, so commas and parentheses inside quoted
                // names never split or change depth; single-quoted text gets no such protection.
                if (c == '"') { inStr = !inStr; continue; }
                if (inStr) continue;
                if (c == '(') depth++;
                else if (c == ')') depth--;
                else if (c == ',' && depth == 0) { parts.Add(body.Substring(start, i - start)); start = i + 1; }
            }
            // The tail after the last comma is always added, so an empty body yields one empty
            // argument, not zero.
            parts.Add(body.Substring(start));
            return parts;
        }

        private static string Rebuild(string original, List<string> args)
        {
            int open = original.IndexOf('(');
            // Assumes a "(" exists; callers only reach here after SplitRptArgs found one and
            // returned at least five arguments.
            return original.Substring(0, open) + "(" + string.Join(",", args) + ")";
        }

        /// <summary>
        /// Arg count expected for TM1RPTROW / TM1RPTCOL; always normalised to 6.
        /// </summary>
        private static int ExpectedRptArgs(string rptFormula)
        {
            return 6;
        }

        /// <summary>The dimension an axis formula iterates: TM1RPTCOL("c","srv:dim",...) -> "dim".</summary>
        public static string GetAxisDimension(string rptFormula)
        {
            var args = SplitRptArgs(rptFormula);
            if (args.Count < 2) return null;
            // "srv:dim" yields "dim"; an argument without ":" yields null rather than the raw
            // text.
            var parts = args[1].Trim().Trim('"').Split(':');
            // With more than one ":" only the second segment is returned.
            return parts.Length < 2 ? null : parts[1];
        }

        /// <summary>
        /// Point an axis at an existing subset by NAME: the subset argument is set to the
        /// quoted name, the following argument is cleared and extra arguments are dropped.
        /// </summary>
        public static string SetRowColSubsetName(string rptFormula, string subsetName)
        {
            var args = SplitRptArgs(rptFormula);
            // Fewer than five arguments leaves the formula unchanged, since slots 2 and 3 must
            // exist.
            if (args.Count < 5) return rptFormula;
            args[2] = "\"" + subsetName + "\"";
            args[3] = "''";
            // Only trims to six; a five-argument formula is not padded here, unlike the MDX
            // setters.
            Normalize(rptFormula, args);
            return Rebuild(rptFormula, args);
        }

        /// <summary>
        /// Point an axis at a RANGE ref (like "VersionNums3") instead of naming the subset
        /// in the formula: TM1RPTCOL(c, d, &lt;blank&gt;,"VersionNums3",end).
        /// </summary>
        public static string SetRowColElementsRange(string rptFormula, string elementsRangeRef)
        {
            var args = SplitRptArgs(rptFormula);
            if (args.Count < 5) return rptFormula;
            args[2] = "''";         // empty subset, elements come from the range ref
            // The range reference is inserted verbatim, unquoted, so it is read as a sheet
            // reference.
            args[3] = elementsRangeRef;
            Normalize(rptFormula, args);
            return Rebuild(rptFormula, args);
        }

        public static string SetRowColMdxRef(string rptFormula, string mdxCellRef)
        {
            var args = SplitRptArgs(rptFormula);
            if (args.Count < 5) return rptFormula;
            // Slot 2 becomes 0 and slot 3 empty so the axis relies on the appended MDX instead.
            args[2] = "0";
            args[3] = "''";
            int expected = ExpectedRptArgs(rptFormula);
            while (args.Count > expected) args.RemoveAt(args.Count - 1);
            while (args.Count < expected) args.Add("''");        // pad alias slot(s)
            // Appended after padding to six arguments, so the MDX reference always lands in the
            // seventh slot whatever the input count was.
            args.Add(mdxCellRef);          // cell ref providing the MDX
            return Rebuild(rptFormula, args);
        }

        /// <summary>
        /// Like SetRowColMdxRef, but the MDX is appended inline as a quoted string
        /// instead of a cell ref.
        /// </summary>
        public static string SetRowColInlineMdx(string rptFormula, string mdxInner)
        {
            var args = SplitRptArgs(rptFormula);
            if (args.Count < 5) return rptFormula;
            args[2] = "0";
            args[3] = "''";
            int expected = ExpectedRptArgs(rptFormula);
            while (args.Count > expected) args.RemoveAt(args.Count - 1);
            while (args.Count < expected) args.Add("''");
            // Embedded double quotes are doubled so the literal cannot end early
            // and shift the top-level split; null gives an empty quoted string.
            args.Add("\"" + (mdxInner ?? "").Replace("\"", "\"\"") + "\"");
            return Rebuild(rptFormula, args);
        }

        private static void Normalize(string rptFormula, List<string> args)
        {
            int expected = ExpectedRptArgs(rptFormula);
            while (args.Count > expected) args.RemoveAt(args.Count - 1);
        }
    }
}
