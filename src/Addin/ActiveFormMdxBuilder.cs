/*
 * Reads an Active Form from a worksheet and builds a SliceState capture holding an MDX query,
 * title bindings and per-dimension row and column options. BuildReportRequest walks the form's
 * titles, rows and columns in order. When the form declares no columns, it rebuilds them from the
 * first axis of the form's cached cellset and searches for the member order under which the tuples
 * form a full cross join. CheckReportLayout must then receive the state BuildReportRequest
 * returned, because it compares that state's anchor cell, data row and query headers against the
 * sheet and against other forms registered under the same sheet key. Both report problems as
 * localized message strings rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using Pelbedex.TM1.AI.Tools.Slice;
using Pelbedex.TM1.AI.Tools.MdxForm;

namespace Addin
{
    /// <summary>
    /// Builds <see cref="SliceState"/> captures for Active Forms. The form's report definition is
    /// turned into an MDX query, while title bindings and row/column options stay populated on
    /// the capture.
    /// </summary>
    internal static class ActiveFormMdxBuilder
    {
        /// <summary>
        /// Builds the key under which ActiveForm.ActiveForms groups a sheet's forms, from the
        /// workbook name and sheet name joined with fixed localized parts; CheckReportLayout uses
        /// it to find neighbouring forms.
        /// </summary>
        public static string SheetFullPath(Microsoft.Office.Interop.Excel.Worksheet sheet)
        {
            return Localization.Messages.cU() + ((Microsoft.Office.Interop.Excel.Workbook)sheet.Parent).Name + Localization.Messages.cu() + sheet.Name;
        }

        /// <summary>
        /// Maps each title dimension to the element named in its title cell, which is the third
        /// argument of the call in that cell's formula. Keys ignore case. Titles whose formula
        /// gives fewer than three arguments or an empty literal are left out, and any failure while
        /// reading the sheet ends the scan with whatever was collected so far.
        /// </summary>
        public static Dictionary<string, string> ReadTitleSelections(Microsoft.Office.Interop.Excel.Worksheet sheet, Pelbedex.TM1.ActiveFormV2.ActiveForm form)
        {
            Dictionary<string, string> selections = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                var view = form.TM1RptView;
                // The title cell references come from the formula in the view's anchor cell; a
                // formula that is not a string is replaced by the localized Z text before parsing.
                var titleRefs = Pelbedex.TM1.AI.Tools.Slice.AfFormula.ExtractTitleCellRefs(((Microsoft.Office.Interop.Excel.Range)sheet.Cells[view.Cell.Row, view.Cell.Column]).Formula as string ?? Localization.Messages.Z());

                foreach (var titleRef in titleRefs)
                {
                    var args = Pelbedex.TM1.AI.Tools.MdxForm.FormulaParts.CallArgs(sheet.Range[titleRef.Value].Formula as string ?? Localization.Messages.Z(), Localization.Messages.Jk());
                    string element = args != null && args.Count > 2 ? Pelbedex.TM1.AI.Tools.MdxForm.FormulaParts.StringLiteral(args[2]) : null;
                    if (!string.IsNullOrEmpty(element))
                    {
                        selections[titleRef.Key] = element;
                    }
                }
            }
            catch
            {
                // Titles are optional. The MDX execution can still work without recovering each cell.
            }

            return selections;
        }

        /// <summary>
        /// Returns the capture, or null with error set to a localized message when the form has no
        /// anchored view, no rows or no data range. Titles, rows and columns are copied in the
        /// form's ordering, while lastColumn tracks the rightmost sheet column the form uses and
        /// becomes ColumnLimit.
        /// </summary>
        public static SliceState BuildReportRequest(Microsoft.Office.Interop.Excel.Worksheet sheet, Pelbedex.TM1.ActiveFormV2.ActiveForm form, out string error)
        {
            error = null;

            if (form == null || form.TM1RptView == null || form.TM1RptView.Cell == null)
            {
                error = Localization.Messages.Th();
                return null;
            }

            // RowOffset and RowLimit receive the view cell's row and column, and every later step
            // here and in CheckReportLayout reads them with that meaning.
            var view = form.TM1RptView;
            var state = new SliceState
            {
                RowAxis = form.ID,
                ColumnAxis = view.Instance,
                TitleAxis = view.Cube,
                CubeName = ((Microsoft.Office.Interop.Excel.Workbook)sheet.Parent).Name,
                ViewName = sheet.Name,
                RowOffset = view.Cell.Row,
                RowLimit = view.Cell.Column
            };

            // Row-and-column suppression turns on both NonEmpty flags, row-only or column-only
            // turns on just one, and any other option leaves both off.
            var query = new Pelbedex.TM1.AI.Tools.MdxForm.MdxQuery
            {
                Cube = view.Cube,
                NonEmptyRows = view.ZeroSuppressionOption == Pelbedex.TM1.ActiveFormV2.ZeroSuppressionOptions.ZeroSuppressionOnRow ||
                               view.ZeroSuppressionOption == Pelbedex.TM1.ActiveFormV2.ZeroSuppressionOptions.ZeroSuppressionOnRowAndColumn,
                NonEmptyColumns = view.ZeroSuppressionOption == Pelbedex.TM1.ActiveFormV2.ZeroSuppressionOptions.ZeroSuppressionOnColumn ||
                                  view.ZeroSuppressionOption == Pelbedex.TM1.ActiveFormV2.ZeroSuppressionOptions.ZeroSuppressionOnRowAndColumn
            };

            Dictionary<string, string> titleRefs = Pelbedex.TM1.AI.Tools.Slice.AfFormula.ExtractTitleCellRefs(((Microsoft.Office.Interop.Excel.Range)sheet.Cells[state.RowOffset, state.RowLimit]).Formula as string ?? Localization.Messages.Z());
            foreach (var title in view.Titles ?? new List<Pelbedex.TM1.Member>())
            {
                // Titles without a dimension are skipped entirely, so they get neither a header
                // nor a binding.
                if (title == null || string.IsNullOrEmpty(title.Dimension)) continue;

                query.Headers.Add(new Pelbedex.TM1.AI.Tools.MdxForm.MdxHeader
                {
                    Dimension = title.Dimension,
                    Hierarchy = string.IsNullOrEmpty(title.Hierarchy) ? title.Dimension : title.Hierarchy,
                    Element = title.Element
                });

                // An empty binding is stored even when the dimension has no title cell or its
                // formula cannot be parsed; arguments two to four of the title formula fill Alias,
                // Target and Source when present. A repeated dimension overwrites the earlier
                // binding.
                var binding = new ElementBinding();
                string cellRef;
                if (titleRefs.TryGetValue(title.Dimension, out cellRef))
                {
                    try
                    {
                        var args = Pelbedex.TM1.AI.Tools.MdxForm.FormulaParts.CallArgs(sheet.Range[cellRef].Formula as string ?? Localization.Messages.Z(), Localization.Messages.Jk());
                        if (args != null && args.Count > 1) binding.Alias = Pelbedex.TM1.AI.Tools.MdxForm.FormulaParts.StringLiteral(args[1]);
                        if (args != null && args.Count > 2) binding.Target = Pelbedex.TM1.AI.Tools.MdxForm.FormulaParts.StringLiteral(args[2]);
                        if (args != null && args.Count > 3) binding.Source = Pelbedex.TM1.AI.Tools.MdxForm.FormulaParts.StringLiteral(args[3]);
                    }
                    catch
                    {
                        // MDX execution only needs the current element from rptView.
                    }
                }
                state.GetBindings()[title.Dimension] = binding;
            }

            foreach (var row in form.TM1RptRowsOrdered ?? new List<Pelbedex.TM1.ActiveFormV2.TM1RptRow>())
            {
                if (row == null) continue;

                query.Rows.Add(new Pelbedex.TM1.AI.Tools.MdxForm.MdxFactor
                {
                    Dimension = row.Dimension,
                    Hierarchy = ResolveHierarchy(row.Dimension, row.Hierarchy),
                    Set = BuildSetExpression(row.Dimension, row.Hierarchy, row.Subset, row.SubElements, row.MDX)
                });

                // The object GetOption returns for the row dimension receives the row's subset,
                // alias, indent, drill and expand-above settings under the option names shown.
                var rowOptions = state.GetOption(row.Dimension);
                rowOptions.Caption = row.Subset;
                rowOptions.Expression = row.Alias;
                rowOptions.Depth = row.Indent;
                rowOptions.ShowTotals = row.Drill;
                rowOptions.IsHidden = row.ExpandAbove;
            }

            // A form with no usable row cannot be queried, so the build stops here.
            if (query.Rows.Count == 0)
            {
                error = Localization.Messages.sl() + form.ID + Localization.Messages.TI();
                return null;
            }

            var columns = form.TM1RptColumnsOrdered ?? new List<Pelbedex.TM1.ActiveFormV2.TM1RptColumn>();
            // IsDirty records whether the form declares its own columns; it decides below between
            // copying them and deriving them from the cellset, and CheckReportLayout reads it
            // again.
            state.IsDirty = columns.Count > 0;

            // Starts one column right of the anchor, which is the column CheckReportLayout expects
            // the title cells in.
            int lastColumn = state.RowLimit + 1;
            // TM1RptRowsOrdered is non-null here, because at least one row was added from it
            // above.
            foreach (var placedRow in form.TM1RptRowsOrdered.Where(candidate => candidate != null && candidate.Cell != null))
            {
                lastColumn = Math.Max(lastColumn, placedRow.Cell.Column);
            }

            if (state.IsDirty)
            {
                foreach (var column in columns)
                {
                    if (column == null) continue;
                    query.Columns.Add(new Pelbedex.TM1.AI.Tools.MdxForm.MdxFactor
                    {
                        Dimension = column.Dimension,
                        Hierarchy = ResolveHierarchy(column.Dimension, column.Hierarchy),
                        Set = BuildSetExpression(column.Dimension, column.Hierarchy, column.Subset, column.SubElements, column.MDX)
                    });

                    var columnOptions = state.GetOption(column.Dimension);
                    columnOptions.Caption = column.Subset;
                    columnOptions.Expression = column.Alias;
                    columnOptions.ShowTotals = column.Drill;
                    columnOptions.IsHidden = column.ExpandAbove;
                    // A declared column with a placed cell reserves as many sheet columns as there
                    // are declared columns, starting at its own: a cell in column 5 with three
                    // declared columns pushes lastColumn to at least 7.
                    if (column.Cell != null) lastColumn = Math.Max(lastColumn, column.Cell.Column + columns.Count - 1);
                }
                state.IsActive = true;
            }
            else if (!AddColumnsFromCellset(form, query, state, out error))
            {
                // When the form declares no columns, AddColumnsFromCellset must succeed, and its
                // error message is passed back unchanged.
                return null;
            }

            // DBRW formula cells can reach further right than the row and column headers, so they
            // extend lastColumn too.
            foreach (var formula in form.DBRWsOrdered ?? new List<Pelbedex.TM1.DB.DBFormula>())
            {
                if (formula != null && formula.Cell != null) lastColumn = Math.Max(lastColumn, formula.Cell.Column);
            }

            var dataRange = form.TM1RptDataRange;
            if (dataRange == null)
            {
                error = Localization.Messages.sl() + form.ID + Localization.Messages.Ti() + form.ID + Localization.Messages.TJ();
                return null;
            }

            // ColumnOffset holds the first row of the data range and ColumnLimit the rightmost
            // column found above.
            state.ColumnOffset = dataRange.Row;
            state.ColumnLimit = lastColumn;
            state.Query = query;
            return state;
        }

        /// <summary>
        /// Returns null when the layout is supported and no other form overlaps, otherwise a
        /// localized message. The data range must start at metrics.TotalWidth(), and declared
        /// columns must sit on consecutive rows from HeaderEnd() in column TotalRows(). Each
        /// header's title cell must be one column right of the anchor, from two rows below it. Each
        /// check runs only while all earlier ones held.
        /// </summary>
        public static string CheckReportLayout(Microsoft.Office.Interop.Excel.Worksheet sheet, Pelbedex.TM1.ActiveFormV2.ActiveForm form, SliceState state)
        {
            var metrics = GridMetrics.Create(state, state.RowOffset, state.RowLimit, 0);
            var matches = state.ColumnOffset == metrics.TotalWidth();

            var rows = (form.TM1RptRowsOrdered ?? new List<Pelbedex.TM1.ActiveFormV2.TM1RptRow>())
                     .Where(row => row != null).ToList();
            for (int i = 0; matches && i < rows.Count; i++)
            {
                // Row headers must sit side by side on that same row: the i-th row's cell is in
                // the anchor column plus i.
                matches = rows[i].Cell != null && rows[i].Cell.Row == metrics.TotalWidth() && rows[i].Cell.Column == state.RowLimit + i;
            }

            if (state.IsDirty)
            {
                var columns = (form.TM1RptColumnsOrdered ?? new List<Pelbedex.TM1.ActiveFormV2.TM1RptColumn>())
                         .Where(column => column != null).ToList();
                for (int i = 0; matches && i < columns.Count; i++)
                {
                    matches = columns[i].Cell != null && columns[i].Cell.Row == metrics.HeaderEnd() + i && columns[i].Cell.Column == metrics.TotalRows();
                }
            }

            if (matches)
            {
                Dictionary<string, string> titleRefs = Pelbedex.TM1.AI.Tools.Slice.AfFormula.ExtractTitleCellRefs(((Microsoft.Office.Interop.Excel.Range)sheet.Cells[state.RowOffset, state.RowLimit]).Formula as string ?? Localization.Messages.Z());
                // Example: an anchor at row 3, column 2 puts the first title at row 5, column 3
                // and the second at row 6, column 3. A header dimension with no title reference
                // fails the layout.
                for (int i = 0; matches && i < state.Query.Headers.Count; i++)
                {
                    string cellRef;
                    if (!titleRefs.TryGetValue(state.Query.Headers[i].Dimension, out cellRef))
                    {
                        matches = false;
                        continue;
                    }

                    var titleCell = sheet.Range[cellRef];
                    matches = titleCell.Row == state.RowOffset + 2 + i && titleCell.Column == state.RowLimit + 1;
                }
            }

            if (!matches)
            {
                return Localization.Messages.sl() + form.ID + Localization.Messages.Tj();
            }

            ConcurrentDictionary<string, Pelbedex.TM1.ActiveFormV2.ActiveForm> sheetForms;
            if (Pelbedex.TM1.ActiveFormV2.ActiveForm.ActiveForms.TryGetValue(SheetFullPath(sheet), out sheetForms))
            {
                foreach (var other in sheetForms.Values)
                {
                    if (other == null || other.ID == form.ID || other.TM1RptView == null || other.TM1RptView.Cell == null) continue;

                    // The other form spans from its anchor row to the last row of its data range;
                    // if reading that range throws, only its anchor row counts.
                    int otherStart = other.TM1RptView.Cell.Row;
                    int otherEnd = otherStart;
                    try
                    {
                        var otherRange = other.TM1RptDataRange;
                        if (otherRange != null) otherEnd = Math.Max(otherEnd, otherRange.Row + otherRange.Rows.Count - 1);
                    }
                    catch { }

                    // This form spans from its anchor row (RowOffset) to the first row of its data
                    // range (ColumnOffset), and two spans overlap when each starts no later than
                    // the other ends. Example: this form at rows 3 to 10 and another at 8 to 20
                    // conflict because 8 ≤ 10 and 20 ≥ 3. The first conflicting form found is
                    // reported.
                    if (otherStart <= state.ColumnOffset && otherEnd >= state.RowOffset)
                    {
                        return Localization.Messages.sl() + other.ID + Localization.Messages.TK() + state.RowOffset + Localization.Messages.Tk() +
                               state.ColumnOffset + Localization.Messages.TL() + form.ID + Localization.Messages.Tl() + form.ID + Localization.Messages.TM() + other.ID + Localization.Messages.Tm();
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Derives columns from the first axis of the cached cellset. Fails with a localized error
        /// when there are no results, fewer than two axes or no tuples on axis 0, or when a member
        /// unique name in the first tuple splits into fewer than two parts.
        /// </summary>
        private static bool AddColumnsFromCellset(Pelbedex.TM1.ActiveFormV2.ActiveForm form, Pelbedex.TM1.AI.Tools.MdxForm.MdxQuery query, SliceState state, out string error)
        {
            error = null;
            var cellset = form.Cellset;
            if (form.NoResults || cellset == null || cellset.Axes == null || cellset.Axes.Length < 2 || cellset.Axes[0].Tuples == null)
            {
                error = Localization.Messages.sl() + form.ID + Localization.Messages.TN();
                return false;
            }

            var tuples = DistinctTuplesByColumn(form, cellset.Axes[0].Tuples);
            var hierarchies = new List<string[]>();
            // The first tuple fixes the column hierarchies: a unique name with three or more parts
            // uses its second part as hierarchy, otherwise the dimension part is reused. With no
            // tuples nothing is added and the method still succeeds with no columns.
            foreach (var member in tuples.Count > 0 ? tuples[0].Members : new Pelbedex.TM1.API.Member[0])
            {
                var parts = Pelbedex.TM1.AI.Tools.MdxForm.MdxText.MemberParts(member.UniqueName ?? Localization.Messages.Z());
                if (parts == null || parts.Count < 2)
                {
                    error = Localization.Messages.Tn() + form.ID + Localization.Messages.TO() + member.UniqueName + Localization.Messages.jY();
                    return false;
                }
                hierarchies.Add(new[] { parts[0], parts.Count > 2 ? parts[1] : parts[0] });
            }

            // distinctNames[p] collects the member names seen at position p across all tuples, in
            // first-seen order, which is also their order in each column set.
            var distinctNames = hierarchies.Select(hierarchy => new List<string>()).ToList();
            var tupleNames = new List<string[]>();
            foreach (var tuple in tuples)
            {
                var names = tuple.Members.Select(member => member.Name).ToArray();
                tupleNames.Add(names);
                for (int position = 0; position < names.Length && position < distinctNames.Count; position++)
                {
                    if (!distinctNames[position].Contains(names[position])) distinctNames[position].Add(names[position]);
                }
            }

            int[] order = FindColumnOrder(tupleNames, distinctNames);
            // IsActive reports whether the tuples form a complete cross join in some position
            // order; otherwise positions keep their cellset order.
            state.IsActive = order != null;
            if (order == null) order = Enumerable.Range(0, hierarchies.Count).ToArray();

            foreach (var names in tupleNames)
            {
                // Each tuple is stored as a path row rearranged into the chosen order, with null
                // where the tuple is shorter than the position.
                state.GetPathRows().Add(order.Select(index => index >= names.Length ? null : names[index]).ToArray());
            }

            foreach (int index in order)
            {
                query.Columns.Add(new Pelbedex.TM1.AI.Tools.MdxForm.MdxFactor
                {
                    Dimension = hierarchies[index][0],
                    Hierarchy = hierarchies[index][1],
                    Set = Localization.Messages.Dq() + string.Join(Localization.Messages.CX(), distinctNames[index].Select(name => Pelbedex.TM1.AI.Tools.MdxForm.MdxText.Member(hierarchies[index][0], hierarchies[index][1], name))) + Localization.Messages.Ds()
                });
                // The result is unused here: GetOption is called for each column dimension as on
                // the other paths, but no option values are set.
                state.GetOption(hierarchies[index][0]);
            }

            return true;
        }

        /// <summary>
        /// Returns the axis tuples to treat as sheet columns. When the form has no declared columns
        /// and exactly one DBRW formula per tuple, tuple i is paired with formula i, and each run
        /// of consecutive formulas in one sheet column keeps only its first tuple. Otherwise all
        /// tuples are returned. Example: formulas in columns 4, 4, 5, 5 keep tuples 0 and 2, but
        /// columns 4, 5, 4 keep all three. A formula with no cell always keeps its tuple.
        /// </summary>
        internal static List<Pelbedex.TM1.API.Tuple> DistinctTuplesByColumn(Pelbedex.TM1.ActiveFormV2.ActiveForm form, Pelbedex.TM1.API.Tuple[] tuples)
        {
            var result = new List<Pelbedex.TM1.API.Tuple>();
            if (tuples == null) return result;

            var formulas = form.DBRWsOrdered;
            if ((form.TM1RptColumnsOrdered != null && form.TM1RptColumnsOrdered.Count > 0) ||
                formulas == null || formulas.Count != tuples.Length)
            {
                result.AddRange(tuples);
                return result;
            }

            int? previousColumn = null;
            for (int i = 0; i < tuples.Length; i++)
            {
                var cell = formulas[i] != null ? formulas[i].Cell : null;
                bool sameColumn = cell != null && cell.Column == previousColumn;
                if (sameColumn) continue;

                previousColumn = cell == null ? (int?)null : cell.Column;
                result.Add(tuples[i]);
            }

            return result;
        }

        /// <summary>
        /// Returns the first position order under which the tuples match a cross join, or null.
        /// Orders are tried starting from the identity, and with more than five positions only the
        /// identity is tested.
        /// </summary>
        private static int[] FindColumnOrder(List<string[]> tupleNames, List<List<string>> distinctNames)
        {
            // Large cases are already columnar. Avoid a factorial loop on big mixed factors.
            if (distinctNames.Count > 5)
            {
                return MatchesCrossJoin(tupleNames, distinctNames, Enumerable.Range(0, distinctNames.Count).ToArray()) ? Enumerable.Range(0, distinctNames.Count).ToArray() : null;
            }

            foreach (int[] order in Permutations(Enumerable.Range(0, distinctNames.Count).ToList()))
            {
                if (MatchesCrossJoin(tupleNames, distinctNames, order)) return order;
            }
            return null;
        }

        /// <summary>
        /// Yields every ordering of items by taking each element in turn as the head and recursing
        /// on the rest. An empty or single-item list yields one array, so an empty input still
        /// gives one empty order.
        /// </summary>
        private static IEnumerable<int[]> Permutations(List<int> items)
        {
            if (items.Count <= 1)
            {
                yield return items.ToArray();
                yield break;
            }

            for (int i = 0; i < items.Count; i++)
            {
                int excluded = i;
                foreach (int[] rest in Permutations(items.Where((item, index) => index != excluded).ToList()))
                {
                    yield return new[] { items[i] }.Concat(rest).ToArray();
                }
            }
        }

        /// <summary>
        /// Checks that tuple i is exactly the i-th combination of the distinct names, with the last
        /// position in order varying fastest like a mixed-radix counter, and that the tuple count
        /// equals the product of the distinct counts. Example: positions {A,B} and {X,Y,Z} with
        /// order [0,1] require A X, A Y, A Z, B X, B Y, B Z; for i = 4, 4 % 3 = 1 picks Y and 4 / 3
        /// = 1 picks B.
        /// </summary>
        private static bool MatchesCrossJoin(List<string[]> tupleNames, List<List<string>> distinctNames, int[] order)
        {
            int expected = distinctNames.Aggregate(1, (product, names) => product * Math.Max(names.Count, 1));
            if (tupleNames.Count != expected) return false;

            for (int i = 0; i < tupleNames.Count; i++)
            {
                int remainder = i;
                for (int position = order.Length - 1; position >= 0; position--)
                {
                    int index = order[position];
                    var names = distinctNames[index];
                    if (index >= tupleNames[i].Length || !string.Equals(tupleNames[i][index], names[remainder % names.Count], StringComparison.Ordinal))
                        return false;
                    remainder /= names.Count;
                }
            }
            return true;
        }

        private static string ResolveHierarchy(string dimension, string hierarchy)
        {
            return !string.IsNullOrEmpty(hierarchy) ? hierarchy : dimension;
        }

        /// <summary>
        /// Chooses the set in priority order: a named subset, then an explicit element list wrapped
        /// in the localized delimiters, then the form's own MDX trimmed, and finally the whole
        /// hierarchy expression with the localized suffix appended.
        /// </summary>
        private static string BuildSetExpression(string dimension, string hierarchy, string subset, List<string> elements, string mdx)
        {
            string resolvedHierarchy = ResolveHierarchy(dimension, hierarchy);
            if (!string.IsNullOrEmpty(subset)) return SliceState.BuildHierarchyMember(dimension, resolvedHierarchy, subset);
            if (elements != null && elements.Count > 0) return Localization.Messages.Dq() + string.Join(Localization.Messages.CX(), elements.Select(element => Pelbedex.TM1.AI.Tools.MdxForm.MdxText.Member(dimension, resolvedHierarchy, element))) + Localization.Messages.Ds();
            if (!string.IsNullOrWhiteSpace(mdx)) return mdx.Trim();
            return Pelbedex.TM1.AI.Tools.MdxForm.MdxText.Hierarchy(dimension, resolvedHierarchy) + Localization.Messages.To();
        }
    }
}
