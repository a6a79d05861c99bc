/*
 * Recognizes and writes a worksheet layout in which one cell's formula joins a select cell and a
 * where cell with &. Recognize follows the chain of cells through the formulaOf callback, which
 * maps a cell reference to that cell's formula text. The chain runs from the binding cell to the
 * select cell, the where cell, each title's part cell and finally each title's SUBNM cell. It
 * returns null as soon as any shape does not fit. The writer methods build formula texts for those
 * same cells, quoting literals through FormulaParts.Quote.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Pelbedex.TM1.AI.Tools.MdxForm
{
    //   composed arcs: the binding cell is a two-term formula combining a select cell
    //   with a where-part cell.
    //   The where part is itself possibly composed: per title the part
    //   cell holds {"[Dim].[H].[" & subnm & "]"}, and the subnm cell holds a SUBNM call.
    public sealed class ArcTitle
    {
        /// <summary>
        /// One title found by Recognize: its part cell and SUBNM cell, both stored without $ signs,
        /// and the dimension and hierarchy read from the part formula's leading literal.
        /// </summary>
        public string PartCell { get; set; }
        public string SubnmCell { get; set; }
        public string Dimension { get; set; }
        public string Hierarchy { get; set; }
    }

    public sealed class ArcComposedForm
    {
        public ArcComposedForm()
        {
            // Titles stays empty for a form whose where cell is blank.
            Titles = new List<ArcTitle>();
        }

        public string SelectCell { get; set; }
        public string WhereCell { get; set; }
        public List<ArcTitle> Titles { get; private set; }
    }

    public static class ArcComposed
    {
        public static ArcComposedForm Recognize(string mdxCellFormula, Func<string, string> formulaOf)
        {
            // The binding formula must begin with a brace once leading spaces are skipped.
            if (!(mdxCellFormula ?? string.Empty).TrimStart().StartsWith("{"))
            {
                return null;
            }

            //   a bare cell reference is a plain arc, not a composed one
            List<string> parts = FormulaParts.Concat(mdxCellFormula);

            // The binding formula must have exactly two terms, and both must be cell references.
            if (parts.Count != 2 || !FormulaParts.IsCellRef(parts[0])
                || !FormulaParts.IsCellRef(parts[1]))
            {
                return null;
            }

            string select = formulaOf(parts[0]) ?? string.Empty;

            // The select formula is checked for a leading brace without trimming. It then counts
            // only when, after the brace, it begins, ignoring case, with ASELECT( or MDX(.
            if (!select.StartsWith("{"))
            {
                return null;
            }

            string selectUpper = select.Substring(1).TrimStart().ToUpperInvariant();

            if (!selectUpper.StartsWith("ASELECT(") && !selectUpper.StartsWith("MDX("))
            {
                return null;
            }

            ArcComposedForm form = new ArcComposedForm();
            form.SelectCell = Ref(parts[0]);
            form.WhereCell = Ref(parts[1]);
            string where = (formulaOf(parts[1]) ?? string.Empty).Trim();

            //   an empty where part is valid
            if (where.Length == 0)
            {
                // A blank where cell yields a form with no titles.
                return form;
            }

            if (!where.StartsWith("{"))
            {
                return null;
            }

            //   odd: literals alternate with cell refs
            List<string> terms = FormulaParts.Concat(where);

            // The terms alternate literal, cell, literal, so the count must be odd and at least 3.
            // For example, five terms give title cells at positions 1 and 3 with a literal between
            // them.
            if (terms.Count < 3 || terms.Count % 2 == 0)
            {
                return null;
            }

            string head = FormulaParts.StringLiteral(terms[0]);
            string tail = FormulaParts.StringLiteral(terms[terms.Count - 1]);

            // The head literal must start with [ and end with a dot, and the tail literal must be
            // ].
            if (head == null || !head.Trim().StartsWith("[", StringComparison.OrdinalIgnoreCase)
                || !head.TrimEnd().EndsWith("."))
            {
                return null;
            }

            if (tail == null || tail.Trim() != "]")
            {
                return null;
            }

            for (int i = 1; i < terms.Count - 1; i++)
            {
                if (i % 2 == 0)
                {
                    // Each even position between head and tail must be the literal ".".
                    if (FormulaParts.StringLiteral(terms[i]) != ".")
                    {
                        return null;
                    }

                    continue;
                }

                ArcTitle title = Title(terms[i], formulaOf);

                // A single title that does not fit rejects the whole form.
                if (title == null)
                {
                    return null;
                }

                form.Titles.Add(title);
            }

            return form;
        }

        //   the where part: the title part cells joined
        public static string WhereFormula(IList<string> partCells)
        {
            if (partCells == null || partCells.Count == 0)
            {
                // No part cells gives an empty string, matching the blank where cell that
                // Recognize accepts.
                return string.Empty;
            }

            return "{" + string.Join(" & ", partCells) + "}";
        }

        //   one title's part: {"[Dim].[Hierarchy].[" & subnm & "]"
        public static string PartFormula(string dimension, string hierarchy, string subnmCell)
        {
            // Builds the three-term shape that Title reads back: a quoted hierarchy text ending in
            // .[, the subnm cell, then a quoted ].
            return "{" + FormulaParts.Quote(MdxText.Hierarchy(dimension, hierarchy) + ".[")
                + " & " + subnmCell + " & " + FormulaParts.Quote("]");
        }

        //   one title's subnm, reading an element of "inst:Dim:Hierarchy"
        public static string SubnmFormula(string instance, string dimension, string hierarchy, string element)
        {
            // The subset is the dimension alone, plus :hierarchy only when a hierarchy is given
            // and differs ignoring case. For example, Region with Region gives Region, and Region
            // with Alt gives Region:Alt.
            string subset = dimension;

            if (!string.IsNullOrEmpty(hierarchy) && !string.Equals(hierarchy, dimension, StringComparison.OrdinalIgnoreCase))
            {
                subset = subset + ":" + hierarchy;
            }

            return "{SUBNM(" + FormulaParts.Quote(instance + ":" + subset) + ", "
                + FormulaParts.Quote(element) + ")}";
        }

        public static string MdxFormula(string selectCell, string whereCell)
        {
            // Joins the two cells with " & " after a brace, which is the two-term shape Recognize
            // splits.
            return "{" + selectCell + " & " + whereCell;
        }

        public static string TitleLabel(string dimension, string hierarchy)
        {
            // Uses the same rule as the subset name: the dimension alone, or dimension:hierarchy
            // when the hierarchy differs.
            if (string.IsNullOrEmpty(hierarchy) || string.Equals(hierarchy, dimension, StringComparison.OrdinalIgnoreCase))
            {
                return dimension;
            }

            return dimension + ":" + hierarchy;
        }

        //   swaps which dimension an existing subnm reads an element from,
        //   keeping the title's instance prefix
        public static string NewSubnmFormula(string existingSubnm, string existingDimension, string dimension, string hierarchy, string element)
        {
            List<string> args = FormulaParts.CallArgs(existingSubnm, "SUBNM");

            // The result is null when the text is not a SUBNM call or the call has no arguments.
            if (args == null || args.Count == 0)
            {
                return null;
            }

            // The first argument is cut at the first occurrence of : followed by the old
            // dimension, ignoring case. The result is null when that text is absent.
            int cut = args[0].IndexOf(":" + existingDimension, StringComparison.OrdinalIgnoreCase);

            if (cut < 0)
            {
                return null;
            }

            string subset = dimension;

            if (!string.IsNullOrEmpty(hierarchy) && !string.Equals(hierarchy, dimension, StringComparison.OrdinalIgnoreCase))
            {
                subset = subset + ":" + hierarchy;
            }

            return "{SUBNM(" + args[0].Substring(0, cut) + ":" + subset + "\", "
                + FormulaParts.Quote(element) + ")}";
        }

        //   --- reading ---

        // the subnm call and its dimension, when the title member shape fits
        private static ArcTitle Title(string member, Func<string, string> formulaOf)
        {
            if (!FormulaParts.IsCellRef(member))
            {
                return null;
            }

            string memberFormula = (formulaOf(member) ?? string.Empty).Trim();

            if (!memberFormula.StartsWith("{"))
            {
                return null;
            }

            List<string> terms = FormulaParts.Concat(memberFormula);

            // A part formula needs exactly three terms: a literal, a cell reference, and the
            // literal ].
            if (terms.Count != 3 || !FormulaParts.IsCellRef(terms[1])
                || FormulaParts.StringLiteral(terms[2]) != "]")
            {
                return null;
            }

            string head = FormulaParts.StringLiteral(terms[0]);

            // The head must end in .[. Those two characters are cut off, and MdxText.MemberParts
            // must then give exactly two parts, read as dimension and hierarchy.
            if (head == null || !head.EndsWith(".["))
            {
                return null;
            }

            List<string> subset = MdxText.MemberParts(
                head.Substring(0, head.Length - 2));

            if (subset == null || subset.Count != 2)
            {
                return null;
            }

            string subnmUpper = (formulaOf(terms[1]) ?? string.Empty).Trim();

            // The subnm cell must begin with a brace and then SUBNM(, with spaces and case
            // ignored.
            if (!TitleSubnm.IsMatch(subnmUpper))
            {
                return null;
            }

            return new ArcTitle()
            {
                PartCell = Ref(member),
                SubnmCell = Ref(terms[1]),
                Dimension = subset[0],
                Hierarchy = subset[1]
            };
        }

        private static string Ref(string token)
        {
            // Trims the reference and removes $ signs; for example, " $B$4 " gives B4.
            return token.Trim().Replace("$", string.Empty);
        }

        private static readonly Regex TitleSubnm = new Regex(
            "^\\{\\s*SUBNM\\s*\\(",
            RegexOptions.IgnoreCase);
    }
}
