/*
 * Builds and removes a query-driven form on a worksheet, with the row and column numbers from Plan
 * as the single layout every other method reads. FromViewAsync turns a saved view into MDX text,
 * aliases and, for native views, an MdxQuery. PlacementError checks a plan against the sheet
 * before WriteLayout fills it. WriteLayout writes either plain MDX or, through CubeEdit, a titled
 * form, then the aliases, legend and formula, and defines two names from the Id that NextId
 * produces. Undo takes the same plan, Id and alias count to delete those names, clear the cells
 * and unhide the rows.
 */
using ExcelDna.Integration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Pelbedex.TM1.AI.Tools.MdxForm
{
    /// <summary>
    /// Places an MDX form on a worksheet. The form has hidden rows holding the MDX, the
    /// aliases and a format legend, optional title rows and a visible formula row. Two
    /// defined names bind the hidden block and the formula cell to the form's Id.
    /// </summary>
    public static class MdxFormBuilder
    {
        /// <summary>
        /// The first two capture groups supply the two leading parts of each alias entry built in
        /// FromViewAsync; keys that don't match are skipped there.
        /// </summary>
        static readonly Regex AliasKeyPattern = new Regex(Localization.Messages.Wg());

        /// <summary>The next free Id — the uniform binding between the two names and the formula.</summary>
        public static string NextId(IEnumerable<string> usedIds)
        {
            // Ids are compared ignoring case, so an Id that differs only in letter case counts as
            // taken; a null list is treated as empty.
            var used = new HashSet<string>(usedIds ?? new string[0], StringComparer.OrdinalIgnoreCase);
            var counter = 1;
            while (used.Contains(Localization.Messages.Qw() + counter)) counter++;
            return Localization.Messages.Qw() + counter;
        }

        /// <summary>
        /// The layout at the anchor cell: MDX | aliases | format block | formula, with
        /// the titles between format and formula when there are any.
        /// </summary>
        public static MdxFormLayout Plan(int anchorRow, int anchorColumn, int titleCount = 0) =>
            new MdxFormLayout
            {
                MdxRow = anchorRow,
                AliasRow = anchorRow + 1,
                FormatTop = anchorRow + 2,
                FormatBottom = anchorRow + 8,
                HiddenTop = anchorRow,
                HiddenBottom = anchorRow + 9,
                TitleTop = titleCount > 0 ? anchorRow + 10 : 0,
                TitleCount = Math.Max(titleCount, 0),
                FormulaRow = anchorRow + 10 + (titleCount > 0 ? titleCount + 1 : 0),
                Column = anchorColumn
            };

        /// <summary>The form's visible formula: Id, instance, then the MDX, aliases and format addresses.</summary>
        public static string FormulaText(
            string id, string instance, string mdxAddress, string aliasesAddress, string formatAddress) =>
            Localization.Messages.vv() + FormulaParts.Quote(id) + Localization.Messages.Dj() + FormulaParts.Quote(instance) + Localization.Messages.Dj() +
            mdxAddress + Localization.Messages.vW() + aliasesAddress + Localization.Messages.Dj() + formatAddress + Localization.Messages.da();

        /// <summary>
        /// A sheet name for a cube — at most 31 characters, not already used.
        /// </summary>
        public static string SheetName(string cube, IEnumerable<string> existing)
        {
            // Names are compared ignoring case, matching how Excel treats sheet names.
            var used = new HashSet<string>(existing ?? new string[0], StringComparer.OrdinalIgnoreCase);
            var clean = new System.Text.StringBuilder();
            // Every character that appears in vw() becomes an underscore; a null cube falls back
            // to Z() before trimming.
            foreach (var character in (cube ?? Localization.Messages.Z()).Trim())
            {
                clean.Append(Localization.Messages.vw().IndexOf(character) >= 0 ? '_' : character);
            }

            // Leading and trailing apostrophes and spaces are stripped after the replacement,
            // because Excel refuses sheet names that start or end with an apostrophe.
            var name = clean.ToString().Trim('\'', ' ');
            if (name.Length == 0) name = Localization.Messages.UE();
            // 31 is Excel's sheet-name limit, and truncation happens before the uniqueness test,
            // so the base name is valid even when it is free.
            if (name.Length > 31) name = name.Substring(0, 31);
            if (!used.Contains(name)) return name;

            // Suffixes 2, 3 and so on are tried with no upper bound. The base is cut so that base
            // plus tail stays within 31 characters: a 31-character base with a 4-character tail
            // keeps its first 27 characters.
            for (var suffix = 2; ; suffix++)
            {
                var tail = Localization.Messages.KQ() + suffix + Localization.Messages.da();
                var candidate = (name.Length + tail.Length > 31 ? name.Substring(0, 31 - tail.Length) : name) + tail;
                if (!used.Contains(candidate)) return candidate;
            }
        }

        // -- view → query: native for cube views, a synthetic view for MDX --------------

        /// <summary>
        /// The view's MdxQuery, and its MDX. An MDX view keeps its own MDX and aliases; a
        /// native view is fetched and rebuilt as an MdxQuery.
        /// </summary>
        public static async System.Threading.Tasks.Task<ViewQuery> FromViewAsync(
            Pelbedex.TM1.API.Instance instance, string cube, Pelbedex.TM1.API.View view)
        {
            // An MDX-type view returns with Query unset, so WriteLayout will write plain MDX even
            // when titles are planned.
            var result = new ViewQuery();
            // The type matches by case-insensitive substring, so any type containing aOp() takes
            // this path, and a null type is read as Z().
            if ((view.Type ?? Localization.Messages.Z()).IndexOf(Localization.Messages.aOp(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                result.Mdx = view.MDX;
                if (view.ViewMeta != null && view.ViewMeta.Aliases != null)
                {
                    foreach (var entry in view.ViewMeta.Aliases)
                    {
                        var coordinate = AliasKeyPattern.Match(entry.Key ?? Localization.Messages.Z());
                        // A matched key yields group 1, DJ(), group 2, DJ(), value, which is the
                        // same three-part shape that ToFactor writes for native views.
                        if (coordinate.Success) result.Aliases.Add(coordinate.Groups[1].Value + Localization.Messages.DJ() + coordinate.Groups[2].Value + Localization.Messages.DJ() + entry.Value);
                    }
                }
                return result;
            }

            // The native view is looked up by cube, name and its private flag.
            var native = await instance.GetNativeView(cube, view.Name, view.Private);
            var query = new MdxQuery
            {
                Cube = cube,
                NonEmptyColumns = native.SuppressEmptyColumns,
                NonEmptyRows = native.SuppressEmptyRows
            };
            // ToFactor appends to result.Aliases as it goes, so aliases follow column order and
            // then row order.
            foreach (var column in native.Columns ?? new Pelbedex.TM1.API.Column[0]) query.Columns.Add(ToFactor(column.Subset, result.Aliases));
            foreach (var row in native.Rows ?? new Pelbedex.TM1.API.Row[0]) query.Rows.Add(ToFactor(row.Subset, result.Aliases));
            foreach (var title in native.Titles ?? new Pelbedex.TM1.API.Title[0])
            {
                // Titles without a subset or without a selected element name add no header, so
                // Headers can be shorter than the native title list.
                if (title.Subset != null && title.Selected != null && !string.IsNullOrEmpty(title.Selected.Name))
                {
                    query.Headers.Add(new MdxHeader { Dimension = Host(title.Subset), Hierarchy = Hierarchy(title.Subset), Element = title.Selected.Name });
                }
            }
            result.Query = query;
            // The MDX is generated from the query just built, so Mdx and Query describe the same
            // selection on this path.
            result.Mdx = MdxWriter.Write(query);
            return result;
        }

        /// <summary>
        /// Builds one axis factor from a subset and, when the subset carries an alias, appends a
        /// dimension, hierarchy and alias entry to the shared list as a side effect.
        /// </summary>
        static MdxFactor ToFactor(Pelbedex.TM1.API.Subset subset, List<string> aliases)
        {
            var dimension = Host(subset);
            var hierarchy = Hierarchy(subset);
            if (!string.IsNullOrEmpty(subset.Alias))
            {
                aliases.Add(dimension + Localization.Messages.DJ() + hierarchy + Localization.Messages.DJ() + subset.Alias);
            }

            // The set is chosen in this order: a named subset referenced by name under its
            // hierarchy, then the subset's own expression as given, then an explicit list of its
            // element names, which is empty when there are no elements.
            var set = !string.IsNullOrEmpty(subset.Name)
                ? Localization.Messages.TH() + MdxText.Hierarchy(dimension, hierarchy) + Localization.Messages.Dj() + MdxText.QuoteString(subset.Name) + Localization.Messages.da()
                : !string.IsNullOrEmpty(subset.Expression) ? subset.Expression : MdxEdits.ListSet(dimension, hierarchy, (subset.Elements ?? new Pelbedex.TM1.API.Element[0]).Select(element => element.Name));
            return new MdxFactor { Dimension = dimension, Hierarchy = hierarchy, Set = set };
        }

        /// <summary>
        /// Prefers the dimension name of the subset's hierarchy and falls back to the hierarchy
        /// name; the result is null when the subset has no hierarchy.
        /// </summary>
        static string Host(Pelbedex.TM1.API.Subset subset) => subset.Hierarchy == null ? null : (subset.Hierarchy.Dimension != null && !string.IsNullOrEmpty(subset.Hierarchy.Dimension.Name) ? subset.Hierarchy.Dimension.Name : subset.Hierarchy.Name);
        /// <summary>
        /// An unnamed hierarchy falls back to the Host result, so dimension and hierarchy then come
        /// out equal.
        /// </summary>
        static string Hierarchy(Pelbedex.TM1.API.Subset subset) => subset.Hierarchy == null ? null : (string.IsNullOrEmpty(subset.Hierarchy.Name) ? Host(subset) : subset.Hierarchy.Name);

        // -- placement guards -------------------------------------------------------------

        /// <summary>
        /// A refusal for a placement the sheet already fails, or null when the plan is
        /// clear: at most one form per sheet, the whole form inside the grid, and empty
        /// hidden, title and formula rows.
        /// </summary>
        public static string PlacementError(Microsoft.Office.Interop.Excel.Worksheet sheet, MdxFormLayout plan, int headerWidth)
        {
            // Any active form already on the sheet refuses the placement, whichever rows it
            // occupies.
            if (MdxFormLocator.SheetHasActiveForms(sheet)) return Localization.Messages.vX();
            // 16384 is the last column of the worksheet grid, and widths below 1 count as 1: a
            // form at column 16380 with a header width of 6 would end at 16385 and is refused.
            if (plan.Column + Math.Max(headerWidth, 1) - 1 > 16384) return Localization.Messages.vx();
            var app = sheet.Application;
            // Whole rows are counted, not just the form's columns, because WriteLayout hides these
            // rows entirely and would also hide anything else in them.
            if (app.WorksheetFunction.CountA(sheet.Range[sheet.Rows[plan.HiddenTop], sheet.Rows[plan.HiddenBottom]]) > 0)
            {
                return Localization.Messages.vy() + plan.HiddenTop + Localization.Messages.Tk() + plan.HiddenBottom + Localization.Messages.vZ();
            }

            Microsoft.Office.Interop.Excel.Range occupied;
            if (plan.TitleCount > 0)
            {
                // Titles occupy two columns, the label and the subset formula, from TitleTop down
                // to the row just above the formula.
                var titles = sheet.Range[sheet.Cells[plan.TitleTop, plan.Column],
                    sheet.Cells[plan.FormulaRow - 1, plan.Column + 1]];
                if (app.WorksheetFunction.CountA(titles) > 0)
                {
                    return Localization.Messages.vz() + titles.Address[false, false] + Localization.Messages.WA();
                }
            }

            occupied = (Microsoft.Office.Interop.Excel.Range)sheet.Rows[plan.FormulaRow];
            // The whole formula row must be empty and visible. Hidden comes back as an object, so
            // only a boxed true counts as hidden.
            if (app.WorksheetFunction.CountA(occupied) > 0 || occupied.Hidden is bool hidden && hidden)
            {
                return Localization.Messages.Wa() + plan.FormulaRow + Localization.Messages.WB();
            }

            // Null means every check passed; each refusal above is returned as soon as it is
            // found.
            return null;
        }

        /// <summary>Deletes the sheet without Excel's confirmation prompt.</summary>
        public static void DeleteSheet(Microsoft.Office.Interop.Excel.Worksheet sheet)
        {
            var app = sheet.Application;
            var alerts = app.DisplayAlerts;
            // DisplayAlerts is restored in finally, so a failing Delete does not leave Excel
            // prompts switched off for the whole application.
            app.DisplayAlerts = false;
            try { sheet.Delete(); }
            finally { app.DisplayAlerts = alerts; }
        }

        /// <summary>
        /// Write the form's cells and its two defined names: the MDX (or, with titles and a
        /// query, the select and title formulas), the aliases, the format legend, the hidden
        /// rows and the visible formula.
        /// </summary>
        public static void WriteLayout(Microsoft.Office.Interop.Excel.Worksheet sheet, MdxFormLayout plan, string id,
            string instance, string mdx, IList<string> aliases, MdxQuery query = null)
        {
            MdxFormLocator.Invalidate();
            var app = sheet.Application;
            var events = app.EnableEvents;
            // Events stay off while cells are written, so sheet-change handlers do not run
            // mid-build; the previous setting is restored in finally even on failure.
            app.EnableEvents = false;
            try
            {
                var mdxCell = (Microsoft.Office.Interop.Excel.Range)sheet.Cells[plan.MdxRow, plan.Column];
                // The titled layout needs both a title count and a query; with titles but no
                // query, the plain MDX text is written and the title rows stay empty.
                if (plan.TitleCount > 0 && query != null)
                    CubeEdit(sheet, plan, instance, query, mdxCell);
                else
                {
                    mdxCell.Value2 = mdx;
                }

                // With no aliases, where stays Z(), and that value is what the formula receives as
                // its aliases address.
                String where = Localization.Messages.Z();
                if (aliases != null && aliases.Count > 0)
                {
                    // Aliases fill a single row from plan.Column rightward, one per cell: three
                    // aliases fill Column through Column+2, written in one Value2 assignment from
                    // a 1-by-n array.
                    var aliasBlock = sheet.Range[sheet.Cells[plan.AliasRow, plan.Column], sheet.Cells[plan.AliasRow, plan.Column + aliases.Count - 1]];
                    var aliasArray = new object[1, aliases.Count];
                    for (var i = 0; i < aliases.Count; i++)
                    {
                        aliasArray[0, i] = aliases[i];
                    }

                    aliasBlock.Value2 = aliasArray;
                    where = aliasBlock.Address;
                }

                // The format block spans the seven rows from FormatTop to FormatBottom over two
                // columns: a heading row and six legend rows.
                Microsoft.Office.Interop.Excel.Range formatBlock = sheet
                    .Range[sheet.Cells[plan.FormatTop, plan.Column], sheet.Cells[plan.FormatBottom, plan.Column + 1]];
                WriteColorLegend(formatBlock);

                // HiddenTop to HiddenBottom covers ten whole rows: the MDX row, the alias row, the
                // seven format rows and one more. The name FE()+id is bound to these full rows.
                var hiddenCells = sheet.Range[sheet.Rows[plan.HiddenTop], sheet.Rows[plan.HiddenBottom]];
                hiddenCells.EntireRow.Hidden = true;
                sheet.Names.Add(Localization.Messages.FE() + id, hiddenCells);

                var formulaBlock = (Microsoft.Office.Interop.Excel.Range)sheet.Cells[plan.FormulaRow, plan.Column];
                // These addresses take Excel's defaults, which make them absolute, such as $B$5,
                // unlike the relative addresses used in CubeEdit.
                formulaBlock.Formula = FormulaText(id, instance, mdxCell.Address[Type.Missing, Type.Missing, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1], where,
                    formatBlock.Address[Type.Missing, Type.Missing, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1]);
                // KI()+id names the formula cell, and Undo deletes both names by the same
                // prefixes.
                sheet.Names.Add(Localization.Messages.KI() + id, formulaBlock);
            }
            finally
            {
                app.EnableEvents = events;
            }
        }

        // The titled form: the select sits beside the MDX cell, each title gets a label and
        // a subset formula, and the MDX cell combines the select with the titles' where-clause.
        static void CubeEdit(Microsoft.Office.Interop.Excel.Worksheet sheet, MdxFormLayout plan, string instance, MdxQuery query, Microsoft.Office.Interop.Excel.Range mdxCell)
        {
            // In the hidden MDX row, the select sits one column right of the MDX cell, the
            // where-clause two columns right, and one part cell per title from three columns right
            // onward.
            var selectCell = (Microsoft.Office.Interop.Excel.Range)sheet.Cells[plan.MdxRow, plan.Column + 1];
            var whereCell = (Microsoft.Office.Interop.Excel.Range)sheet.Cells[plan.MdxRow, plan.Column + 2];
            selectCell.Value2 = MdxWriter.WriteSelect(query);
            var coordinates = new List<string>();
            // Stops at the shorter of the planned title count and the query's headers, so surplus
            // title rows are left empty.
            for (var i = 0; i < plan.TitleCount && i < query.Headers.Count; i++)
            {
                var header = query.Headers[i];
                var row = plan.TitleTop + i;
                ((Microsoft.Office.Interop.Excel.Range)sheet.Cells[row, plan.Column]).Value2 = ArcComposed.TitleLabel(header.Dimension, header.Hierarchy);
                var part = (Microsoft.Office.Interop.Excel.Range)sheet.Cells[row, plan.Column + 1];
                part.Formula = ArcComposed.SubnmFormula(instance, header.Dimension, header.Hierarchy, header.Element);
                // The part cell for title i sits at Column+3+i: with the form in column B, the
                // first title's part goes in column E.
                var current = (Microsoft.Office.Interop.Excel.Range)sheet.Cells[plan.MdxRow, plan.Column + 3 + i];
                current.Formula = ArcComposed.PartFormula(header.Dimension, header.Hierarchy, part.Address[false, false, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1]);
                coordinates.Add(current.Address[false, false, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1]);
            }
            // The where formula gets the part cells' relative addresses in header order.
            whereCell.Formula = ArcComposed.WhereFormula(coordinates);
            // The MDX cell holds a formula built from the select and where cell addresses rather
            // than literal MDX text.
            mdxCell.Formula = ArcComposed.MdxFormula(selectCell.Address[false, false, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1],
                whereCell.Address[false, false, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1]);
            // CubeEdit runs only when TitleCount > 0, so this label range always has at least one
            // cell.
            Microsoft.Office.Interop.Excel.Range titleLabels = sheet.Range[sheet.Cells[plan.TitleTop, plan.Column], sheet.Cells[plan.TitleTop + plan.TitleCount - 1, plan.Column]];
            MdxFormSink.AutoFitColumn(titleLabels);
        }

        /// <summary>Removes the form's defined names, clears its cells and shows its hidden rows again.</summary>
        public static void Undo(Microsoft.Office.Interop.Excel.Worksheet sheet, MdxFormLayout plan, String id, Int32 aliasCount)
        {
            // Each name is deleted on its own and failures are swallowed, so a name that doesn't
            // exist does not stop the remaining deletions or the clearing below.
            foreach (var prefix in new[] { Localization.Messages.KI(), Localization.Messages.FE(), Localization.Messages.cs(), Localization.Messages.cS() })
            {
                try { sheet.Names.Item(prefix + id).Delete(); }
                catch { }
            }
            // The width covers the widest row written: the aliases, the titled MDX row using
            // TitleCount+3 columns, or the two-column legend. With 2 titles and 1 alias it is
            // max(1, 5) = 5 columns.
            var width = Math.Max(aliasCount, plan.TitleCount > 0 ? plan.TitleCount + 3 : 2);
            // Clears from the first hidden row down to the formula row, so the title rows and the
            // blank row before the formula are included.
            var faults = sheet.Range[sheet.Cells[plan.HiddenTop, plan.Column], sheet.Cells[plan.FormulaRow, plan.Column + width - 1]];
            faults.Clear();
            // Only the ten hidden rows are unhidden; the formula and title rows were never hidden
            // by WriteLayout.
            sheet.Range[sheet.Rows[plan.HiddenTop], sheet.Rows[plan.HiddenBottom]].EntireRow.Hidden = false;
        }

        /// <summary>The format block's legend: a heading, six shaded labels and a sample value beside each.</summary>
        internal static void WriteColorLegend(Microsoft.Office.Interop.Excel.Range formatBlock)
        {
            ((Microsoft.Office.Interop.Excel.Range)formatBlock.Cells[1, 2]).Value2 = Localization.Messages.Wc();
            // Labels and colours pair by index, and the colours run from the strongest shade to
            // the palest.
            var labels = new[] { Localization.Messages.WD(), Localization.Messages.Wd(), Localization.Messages.WE(), Localization.Messages.We(), Localization.Messages.WF(), Localization.Messages.Wf() };
            var colors = new[]
            {
                System.Drawing.Color.FromArgb(252, 201, 30),
                System.Drawing.Color.FromArgb(252, 206, 58),
                System.Drawing.Color.FromArgb(253, 214, 89),
                System.Drawing.Color.FromArgb(253, 225, 135),
                System.Drawing.Color.FromArgb(254, 234, 172),
                System.Drawing.Color.FromArgb(254, 243, 206)
            };
            for (var i = 0; i < labels.Length; i++)
            {
                // Legend rows start at block row 2, because row 1 holds the heading in column 2.
                var label = (Microsoft.Office.Interop.Excel.Range)formatBlock.Cells[i + 2, 1];
                var sample = (Microsoft.Office.Interop.Excel.Range)formatBlock.Cells[i + 2, 2];
                label.Value2 = labels[i];
                label.Interior.Color = System.Drawing.ColorTranslator.ToOle(colors[i]);
                // Each sample shows the same fixed number in WG()'s format on a light grey fill
                // beside its shaded label.
                sample.Value2 = 123456.78;
                sample.Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(242, 242, 242));
                sample.NumberFormat = Localization.Messages.WG();
            }
            ((Microsoft.Office.Interop.Excel.Range)formatBlock.Cells[1, 2]).Interior.Color = System.Drawing.ColorTranslator.ToOle(colors[0]);
        }
    }
}
