/*
 * Renders one active-form report into an Excel worksheet by turning the sheet's report definitions
 * into a planning-database query and writing the result back. RenderActiveForm first reads the
 * queued report items for the workbook, sheet and report key. It collects per-row and per-column
 * options, registers a session set for each row and column definition, and derives column tuples
 * and a where clause from the DB formulas it finds. It then runs the query, caches cell values by
 * sheet position, and writes members, formats and named ranges. Finally it registers drillable
 * cells and queues a ViewState. The shared dictionaries rowLabelsByView and columnLabelsByView
 * carry set expressions from a full render to later drill renders, while pendingKeys, aliasMap,
 * retryAttempts and maxRetries drive the re-run after the server rejects a member.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ExcelDna.Integration;
using Pelbedex.TM1.AF;
using Range = Microsoft.Office.Interop.Excel.Range;
using Workbook = Microsoft.Office.Interop.Excel.Workbook;
using Worksheet = Microsoft.Office.Interop.Excel.Worksheet;
using XlInsertShiftDirection = Microsoft.Office.Interop.Excel.XlInsertShiftDirection;
using XlPasteSpecialOperation = Microsoft.Office.Interop.Excel.XlPasteSpecialOperation;
using XlPasteType = Microsoft.Office.Interop.Excel.XlPasteType;

namespace App.ButtonMigration
{
    internal partial class ActiveFormRenderer
    {
        /// <summary>
        /// Builds and runs the query for the report named by a sheet-qualified name, then writes
        /// the result into the sheet. A null selectedElement means a full render, which rebuilds
        /// the stored row and column set expressions. A non-null one means a drill on that member:
        /// the stored expressions are reused, and only the drilled one is wrapped in a drill set.
        /// The method calls itself again when a 400 response names an invalid member and retries
        /// remain. useAttributes is only passed on to that recursive call.
        /// </summary>
        private static void RenderActiveForm(Worksheet worksheet, string name, ActiveFormElement selectedElement, bool useAttributes)
        {
            // The rewriter's FormatIndex holds the row of the report's anchor range. Items are
            // rewritten through it, and all row writes, cache keys and format copies below are
            // offset from that row.
            AddressRewriter rewriter = new AddressRewriter();
            Stopwatch stopwatch = Stopwatch.StartNew();
            // Keeps only the text after the last '!', so both a sheet-qualified name and a bare
            // range name give the range name.
            string worksheetName = name.Split(new char[]{'!'}).Last<string>();
            // The report name is the range name without its first 13 characters. It keys the label
            // dictionaries, the log lines and the named ranges written at the end.
            string reportName = worksheetName.Substring(13);
            rewriter.FormatIndex = worksheet.Range[worksheetName].Row;

            Pelbedex.TM1.AddIn.Debug(Localization.Messages.LogRenderStart(), new object[]{name, reportName});
            // A full render starts the stored row and column set lists afresh. A drill render
            // keeps them so it can rewrite one entry in place.
            if (selectedElement == null)
            {
                rowLabelsByView[reportName] = new List<string>();
                columnLabelsByView[reportName] = new List<string>();
            }
            Workbook workbook = worksheet.Parent as Workbook;
            // The key joins the bracketed workbook name, the sheet name and the report name, so
            // the same report name on another sheet or in another workbook stays separate in
            // RptItemQueues and ReportViews.
            string key = Localization.Messages.OpenBracket() + workbook.Name + Localization.Messages.CloseBracket() + worksheet.Name + reportName;
            // Without queued items there is nothing to build from, so the method logs and returns
            // before the sheet is touched.
            if (!RptItemQueues.ContainsKey(key))
            {
                Pelbedex.TM1.AddIn.Error(Localization.Messages.ReportItemsMissing(), new object[]{key});
                return;
            }

            Pelbedex.TM1.API.Instance instance = null;
            // Sorting by column puts the row definitions in left-to-right order. That order sets
            // their position on the row axis and their index in every parallel list built below.
            List<Pelbedex.TM1.AF.IRptItem> items = (from o in RptItemQueues[key]
                orderby o.Cell.Column
                select o).ToList<Pelbedex.TM1.AF.IRptItem>();

            items.ForEach(rewriter.RewriteAddress);
            // These lists are parallel: entry i of each row list belongs to the i-th row
            // definition in column order, and entry i of each column list belongs to the i-th
            // column definition in row order.
            List<bool> rowIndents = new List<bool>();
            List<bool> rowExpandAbove = new List<bool>();
            List<bool> columnExpandAbove = new List<bool>();
            List<bool> rowDrills = new List<bool>();
            List<bool> columnDrills = new List<bool>();
            List<string> cubeDimensions = new List<string>();
            List<string> rowAliases = new List<string>();
            List<string> columnAliases = new List<string>();
            bool hasRowSet = false;
            int rowCount = 0;
            string cubeName = Localization.Messages.Empty();
            Pelbedex.TM1.AF.ZeroSuppressionOptions zeroSuppression = Pelbedex.TM1.AF.ZeroSuppressionOptions.NoZeroSuppression;
            // Both stay -1 when there are no row definitions. Otherwise lastRowColumn grows by one
            // per extra row definition, so the row block is taken as contiguous from
            // firstRowColumn.
            int firstRowColumn = -1;
            int lastRowColumn = -1;
            List<string> rowHierarchies = new List<string>();
            List<string> columnHierarchies = new List<string>();
            List<string> whereHierarchies = new List<string>();

            var stringBuilder = new StringBuilder(250);
            string filter = Localization.Messages.Empty();
            List<Pelbedex.TM1.AF.TM1RptColumn> columns = new List<Pelbedex.TM1.AF.TM1RptColumn>();
            // columnAsRpt is set only after the column range name resolves. It switches sets,
            // tuples and sheet writes to the column-definition path.
            bool columnAsRpt = false;
            List<string> usedColumnHierarchies = new List<string>();
            Pelbedex.TM1.AF.TM1RptView tm1RptView;

            // previousRowSet and drillIndex remember which stored row set a drill replaced, so a
            // retry can restore that set before rendering again.
            string previousRowSet = Localization.Messages.Empty();
            int drillIndex = 0;
            string previousColumnSet = null;
            int columnDrillIndex = -1;
            List<int> rowColumns = new List<int>();
            Range range = null;
            try
            {
                // Asking Excel for a name that is not defined throws, as does a failure after it.
                // The catch below then leaves columnAsRpt false, so the report builds its columns
                // from DB formula tuples instead.
                string columnRangeName = Localization.Messages.ColumnRangePrefix() + reportName;
                range = worksheet.Range[columnRangeName];
                columnAsRpt = true;
                // Column definitions are ordered by row, so stacked column hierarchies keep their
                // top-to-bottom order on the column axis.
                columns = (from c in RptItemsBySheet[key]
                    orderby c.Cell.Row
                    select c).Cast<Pelbedex.TM1.AF.TM1RptColumn>().ToList<Pelbedex.TM1.AF.TM1RptColumn>();
                if (columns.Count > 0)
                {
                    foreach (Pelbedex.TM1.AF.TM1RptColumn column in columns)
                    {
                        columnAliases.Add(column.Alias);
                        columnDrills.Add(column.Drill);
                        columnExpandAbove.Add(column.Exabove);
                        Pelbedex.TM1.Member columnMember = new Pelbedex.TM1.Member(column.Dimension, column.Hierarchy);
                        // The hierarchy expression is what later keeps column hierarchies out of
                        // the where clause.
                        columnHierarchies.Add(columnMember.HierarchyExpression);
                    }
                }
            }
            catch
            {
                columnAsRpt = false;
            }
            // Any failure finding the view, its instance or the cube's dimensions is logged and
            // ends the render, because every later step needs the instance and the cube name.
            try
            {
                tm1RptView = ReportViews[key];
                // The server instance is looked up by the view's instance name among the current
                // instances.
                instance = ((Dictionary<string, Pelbedex.TM1.API.Instance>)Pelbedex.TM1.API.Instances.Current)[tm1RptView.Instance];
                zeroSuppression = tm1RptView.ZeroSuppression;
                cubeName = tm1RptView.Cube;
                filter = tm1RptView.Filter;
                cubeDimensions.Clear();
                foreach (string dimension in instance.CubeDimensions(cubeName))
                {
                    cubeDimensions.Add(dimension);
                }
            }
            catch (Exception ex)
            {
                Pelbedex.TM1.AddIn.Error(ex, Localization.Messages.ReportViewError(), new object[]{worksheet.Name, reportName});
                return;
            }
            foreach (Pelbedex.TM1.AF.TM1RptRow tm1RptRow in (from r in items
                where r is Pelbedex.TM1.AF.TM1RptRow
                select r).Cast<Pelbedex.TM1.AF.TM1RptRow>())
            {
                // The first row definition fixes both bounds. For example, row definitions at
                // columns B, C and D give firstRowColumn 2 and lastRowColumn 4.
                if (firstRowColumn == -1)
                {
                    firstRowColumn = tm1RptRow.Cell.Column;
                    lastRowColumn = tm1RptRow.Cell.Column;
                }
                else
                {
                    lastRowColumn++;
                }

                rowColumns.Add(tm1RptRow.Cell.Column);
                rowExpandAbove.Add(tm1RptRow.Exabove);
                rowIndents.Add(tm1RptRow.Indent);
                rowDrills.Add(tm1RptRow.Drill);

                var member = new Pelbedex.TM1.Member(tm1RptRow.Dimension, tm1RptRow.Hierarchy);
                rowHierarchies.Add(member.HierarchyExpression);
                // On a drill render no session sets are created; the stored braced set names are
                // joined again, and only the one at the drilled position is replaced.
                if (selectedElement != null)
                {
                    rowCount++;
                    rowAliases.Add(tm1RptRow.Alias);
                    // selectedElement.Column is compared with the zero-based position of this row
                    // definition, so a Column of 0 drills the first row set.
                    if (selectedElement.Column == rowCount - 1)
                    {
                        string drillSet = Localization.Messages.Empty();
                        string qualifier = tm1RptRow.Exabove ? Localization.Messages.ExpandAbove() : Localization.Messages.ExpandBelow();
                        drillIndex = rowCount - 1;
                        // The expression is saved before it is replaced so that a retry can put it
                        // back.
                        previousRowSet = rowLabelsByView[reportName][drillIndex];
                        // The drill set combines the current stored set, the drilled member's
                        // unique name and the expand-above or expand-below qualifier taken from
                        // this row's Exabove flag.
                        drillSet = string.Format(Localization.Messages.DrillSetFormat(), rowLabelsByView[reportName][drillIndex], selectedElement.Member.UniqueName, qualifier);
                        // Writing the drill set back means a later drill builds on this one
                        // instead of on the original set.
                        rowLabelsByView[reportName][drillIndex] = drillSet;
                    }
                    // The delimiter goes only between sets, so three row definitions give three
                    // sets separated by two delimiters.
                    if (hasRowSet)
                    {
                        stringBuilder.Append(Localization.Messages.SetDelimiter());
                    }
                    stringBuilder.Append(rowLabelsByView[reportName][rowCount - 1]);
                    hasRowSet = true;
                }
                else
                {
                    rowCount++;
                    rowAliases.Add(tm1RptRow.Alias);
                    if (hasRowSet)
                    {
                        stringBuilder.Append(Localization.Messages.SetDelimiter());
                    }
                    string rowSet;
                    // On a full render the row set comes from the first of these that is present:
                    // listed sub-elements, an MDX expression, a named subset, or all members of
                    // the hierarchy.
                    if (tm1RptRow.SubElements.Count > 0)
                    {
                        rowSet = Localization.Messages.OpenBrace();
                        bool hasMember = false;
                        for (int i = 0; i < tm1RptRow.SubElements.Count; i++)
                        {
                            string subElement = tm1RptRow.SubElements[i];
                            // Sub-elements equal to the name of ExcelError.ExcelErrorValue are
                            // skipped. hasMember keeps delimiters only between kept members, so
                            // with a skipped middle entry the set still holds two members with one
                            // delimiter.
                            if (subElement != ExcelError.ExcelErrorValue.ToString())
                            {
                                if (hasMember)
                                {
                                    rowSet += Localization.Messages.MemberDelimiter();
                                }
                                // Each member is written as bracketed dimension, hierarchy and
                                // element, each passed through EscapeMDXName.
                                rowSet = string.Concat(new string[]
                                {
                                    rowSet,
                                    Localization.Messages.OpenBracket(),
                                    Pelbedex.TM1.MemberHelper.EscapeMDXName(tm1RptRow.Dimension),
                                    Localization.Messages.MemberSeparator(),
                                    Pelbedex.TM1.MemberHelper.EscapeMDXName(tm1RptRow.Hierarchy),
                                    Localization.Messages.MemberSeparator(),
                                    Pelbedex.TM1.MemberHelper.EscapeMDXName(subElement),
                                    Localization.Messages.CloseBracket()
                                });
                                hasMember = true;
                            }
                        }
                        rowSet += Localization.Messages.CloseBrace();
                    }
                    else if (!string.IsNullOrEmpty(tm1RptRow.MDX))
                    {
                        // The MDX text is wrapped by MdxSetFormat. The column path below uses
                        // column MDX as it stands.
                        rowSet = string.Format(Localization.Messages.MdxSetFormat(), tm1RptRow.MDX);
                    }
                    else if (!string.IsNullOrEmpty(tm1RptRow.Subset))
                    {
                        rowSet = string.Format(Localization.Messages.SubsetSetFormat(), Pelbedex.TM1.MemberHelper.EscapeMDXName(tm1RptRow.Dimension), Pelbedex.TM1.MemberHelper.EscapeMDXName(tm1RptRow.Hierarchy), tm1RptRow.Subset);
                    }
                    else
                    {
                        rowSet = string.Format(Localization.Messages.AllMembersSetFormat(), Pelbedex.TM1.MemberHelper.EscapeMDXName(tm1RptRow.Dimension), Pelbedex.TM1.MemberHelper.EscapeMDXName(tm1RptRow.Hierarchy));
                    }
                    Pelbedex.TM1.AddIn.Debug(Localization.Messages.LogCreateRowSet(), new object[]
                    {
                        tm1RptRow.Dimension,
                        tm1RptRow.Hierarchy,
                        rowSet,
                        tm1RptRow.Exabove.ToString()
                    });

                    // The set is registered on the server as a session set, and the method blocks
                    // until the task completes. Only the set's unique name goes into the query,
                    // and that same name is reused by later drill renders.
                    var task = instance.CreateSessionSet(tm1RptRow.Dimension, tm1RptRow.Hierarchy,
                        rowSet, tm1RptRow.Exabove, true);
                    task.Wait();
                    var sessionSubset = task.Result;

                    Pelbedex.TM1.AddIn.Debug(Localization.Messages.LogRowSetCreated(), new object[]
                    {
                        sessionSubset.UniqueName,
                        sessionSubset.Expression,
                        sessionSubset.Elements.Count()
                    });
                    // The braced unique name goes both into the row axis expression and into the
                    // stored list at this definition's position.
                    stringBuilder.Append(
                        $"{Localization.Messages.OpenBrace()}{sessionSubset.UniqueName}{Localization.Messages.CloseBrace()}");
                    rowLabelsByView[reportName].Add($"{Localization.Messages.OpenBrace()}{sessionSubset.UniqueName}{Localization.Messages.CloseBrace()}");
                    hasRowSet = true;
                }
            }
            List<Pelbedex.TM1.Member> whereMembers =
                new List<Pelbedex.TM1.Member>();
            // Maps each hierarchy expression used by the DB formulas to the distinct members of it
            // that the formulas reference. Contains relies on Member equality to drop duplicates.
            Dictionary<string, List<Pelbedex.TM1.Member>> hierarchyMembers = new Dictionary<string, List<Pelbedex.TM1.Member>>();
            foreach (Pelbedex.TM1.DB.DBFormula dbFormula in (from r in items
                where r is Pelbedex.TM1.DB.DBFormula
                select r).Cast<Pelbedex.TM1.DB.DBFormula>())
            {
                foreach (Pelbedex.TM1.Member formulaMember in dbFormula.Tuple)
                {
                    if (!hierarchyMembers.ContainsKey(formulaMember.HierarchyExpression))
                    {
                        hierarchyMembers.Add(formulaMember.HierarchyExpression, new List<Pelbedex.TM1.Member>());
                    }
                    if (!hierarchyMembers[formulaMember.HierarchyExpression].Contains(formulaMember))
                    {
                        hierarchyMembers[formulaMember.HierarchyExpression].Add(formulaMember);
                    }
                }
            }

            Pelbedex.TM1.AddIn.Debug(Localization.Messages.LogFormulaHierarchies(), new object[]
            {
                worksheet.Name,
                reportName,
                hierarchyMembers.Count<KeyValuePair<string, List<Pelbedex.TM1.Member>>>()
            });
            foreach (string hierarchy in hierarchyMembers.Keys)
            {
                Pelbedex.TM1.AddIn.Trace(Localization.Messages.LogHierarchyMembers(), new object[]{hierarchy, hierarchyMembers[hierarchy].Count});
                // A hierarchy goes to the where clause only when it is on neither axis and every
                // formula uses the same single member of it. For example, one version member
                // shared by all formulas becomes a slicer, while two months stay in the column
                // tuples.
                if (!rowHierarchies.Contains(hierarchy) && !columnHierarchies.Contains(hierarchy) && hierarchyMembers[hierarchy].Count == 1)
                {
                    whereHierarchies.Add(hierarchy);
                    whereMembers.AddRange(hierarchyMembers[hierarchy]);
                }
            }
            // Without column definitions, if every formula hierarchy is on rows or in the where
            // clause, nothing is left for the columns. The last where hierarchy and its member are
            // therefore taken back out so they form the column tuples. For example, formulas over
            // one row hierarchy plus three single-member hierarchies give three where hierarchies,
            // and the last returns to the columns.
            if (!columnAsRpt && whereHierarchies.Count > 0 && hierarchyMembers.Count == rowHierarchies.Count + whereHierarchies.Count)
            {
                Pelbedex.TM1.AddIn.Debug(Localization.Messages.LogDropLastWhereHierarchy(), new object[]
                {
                    reportName
                });
                whereHierarchies.RemoveAt(whereHierarchies.Count - 1);
                whereMembers.RemoveAt(whereMembers.Count - 1);
            }

            List<int> tupleColumns = new List<int>();
            Pelbedex.TM1.MDX.MDXQuery mdxQuery = new Pelbedex.TM1.MDX.MDXQuery(cubeName);
            bool suppressColumns = false;
            // Column zero suppression applies only when the columns come from column definitions.
            if (columnAsRpt)
            {
                if (zeroSuppression == Pelbedex.TM1.AF.ZeroSuppressionOptions.ZeroSuppressionOnColumn || zeroSuppression == Pelbedex.TM1.AF.ZeroSuppressionOptions.ZeroSuppressionOnRowAndColumn)
                {
                    suppressColumns = true;
                }
            }
            Pelbedex.TM1.MDX.Axis columnAxis = new Pelbedex.TM1.MDX.Axis(suppressColumns);
            StringBuilder columnSetBuilder = new StringBuilder(250);
            StringBuilder subElementBuilder = new StringBuilder(250);
            // A second pass over the formulas builds the column axis, either from the column
            // definitions or from one tuple per formula.
            foreach (Pelbedex.TM1.DB.DBFormula formula in (from r in items
                where r is Pelbedex.TM1.DB.DBFormula
                select r).Cast<Pelbedex.TM1.DB.DBFormula>())
            {
                FormulaHolder holder = new FormulaHolder();
                holder.Formula = formula;
                // Formulas on a cube other than the view's cube contribute nothing to this query.
                if (cubeName.Equals(holder.Formula.Cube, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (columnAsRpt)
                    {
                        // Only a formula in the column range's first column is used. The break at
                        // the end of this block stops the loop after it, since the definitions
                        // alone shape the column axis.
                        if (range.Column != holder.Formula.Cell.Column)
                        {
                            continue;
                        }
                        columnSetBuilder.Clear();
                        for (int index = 0; index < columns.Count; index++)
                        {
                            string columnSet = Localization.Messages.Empty();
                            // On a drill render, selectedElement.RptRowID is compared with the
                            // sheet row of each column definition. For example, with the column
                            // range at row 5, a drill on row 6 rewrites the second stored column
                            // set.
                            if (selectedElement != null)
                            {
                                if (selectedElement.RptRowID == range.Row + index)
                                {
                                    string columnQualifier = columns[index].Exabove ? Localization.Messages.ExpandAbove() : Localization.Messages.ExpandBelow();
                                    previousColumnSet = columnLabelsByView[reportName][index];
                                    columnDrillIndex = index;
                                    columnSet = string.Format(Localization.Messages.DrillSetFormat(), columnLabelsByView[reportName][index], selectedElement.Member.UniqueName, columnQualifier);
                                }
                                else
                                {
                                    columnSet = columnLabelsByView[reportName][index];
                                }
                                Pelbedex.TM1.AddIn.Trace(Localization.Messages.LogColumnSet(), new object[]{reportName, columns[index].Cell.Address, columnSet});
                                columnSetBuilder.AppendFormat(Localization.Messages.ColumnSetFormat(), columnSet);
                                // Storing the set back lets later drills start from the drilled
                                // column set.
                                columnLabelsByView[reportName][index] = columnSet;
                            }
                            else
                            {
                                // This follows the same priority as for rows: sub-elements, MDX,
                                // subset, then all members.
                                if (columns[index].SubElements.Length != 0)
                                {
                                    subElementBuilder.Clear();
                                    subElementBuilder.Append(Localization.Messages.OpenBrace());
                                    for (int subIndex = 0; subIndex < columns[index].SubElements.Length; subIndex++)
                                    {
                                        string columnSubElement = columns[index].SubElements[subIndex];
                                        if (columnSubElement != ExcelError.ExcelErrorValue.ToString())
                                        {
                                            subElementBuilder.AppendFormat(Localization.Messages.ColumnMemberFormat(), Pelbedex.TM1.MemberHelper.EscapeMDXName(columns[index].Dimension), Pelbedex.TM1.MemberHelper.EscapeMDXName(columns[index].Hierarchy), Pelbedex.TM1.MemberHelper.EscapeMDXName(columnSubElement));
                                        }
                                    }
                                    // Only a trailing delimiter one character long is removed
                                    // before the brace is closed.
                                    if (subElementBuilder.ToString().EndsWith(Localization.Messages.MemberDelimiter()))
                                    {
                                        subElementBuilder.Remove(subElementBuilder.Length - 1, 1);
                                    }
                                    subElementBuilder.Append(Localization.Messages.CloseBrace());
                                    columnSet = subElementBuilder.ToString();
                                }
                                else if (!string.IsNullOrEmpty(columns[index].MDX))
                                {
                                    columnSet = columns[index].MDX;
                                }
                                else if (!string.IsNullOrEmpty(columns[index].Subset))
                                {
                                    columnSet = string.Format(Localization.Messages.SubsetSetFormat(), Pelbedex.TM1.MemberHelper.EscapeMDXName(columns[index].Dimension), Pelbedex.TM1.MemberHelper.EscapeMDXName(columns[index].Hierarchy), columns[index].Subset);
                                }
                                else
                                {
                                    columnSet = string.Format(Localization.Messages.AllMembersSetFormat(), Pelbedex.TM1.MemberHelper.EscapeMDXName(columns[index].Dimension), Pelbedex.TM1.MemberHelper.EscapeMDXName(columns[index].Hierarchy));
                                }
                                Pelbedex.TM1.AddIn.Trace(Localization.Messages.LogColumnSet(), new object[]{reportName, columns[index].Cell.Address, columnSet});
                                // As with rows, the set is created server-side, and only its
                                // braced unique name enters the column expression and the stored
                                // list.
                                var columnTask = instance.CreateSessionSet(columns[index].Dimension, columns[index].Hierarchy, columnSet, columns[index].Exabove, false);
                                columnTask.Wait();
                                Pelbedex.TM1.API.SessionSubset columnSubset = columnTask.Result;
                                // Every set is followed by the set delimiter; the trailing one is
                                // trimmed after the loop.
                                columnSetBuilder.Append(Localization.Messages.OpenBrace() + columnSubset.UniqueName + Localization.Messages.CloseBraceWithDelimiter());
                                columnLabelsByView[reportName].Add(Localization.Messages.OpenBrace() + columnSubset.UniqueName + Localization.Messages.CloseBrace());
                            }
                            Pelbedex.TM1.Member usedColumnMember = new Pelbedex.TM1.Member(columns[index].Dimension, columns[index].Hierarchy);
                            usedColumnHierarchies.Add(usedColumnMember.HierarchyExpression);
                        }
                        if (columnSetBuilder.ToString().EndsWith(Localization.Messages.SetDelimiter()))
                        {
                            columnSetBuilder.Remove(columnSetBuilder.Length - 1, 1);
                        }
                        columnAxis.SetHierarchyExpression(columnSetBuilder.ToString());
                        // Scans the formula's tuple for a member that matches one of pendingKeys,
                        // the members the server reported as invalid. The first match records that
                        // element in aliasMap under the formula's cell address.
                        ElementMatcher matcher = new ElementMatcher();
                        matcher.Holder = holder;
                        matcher.TupleIndex = 0;
                        while (matcher.TupleIndex < matcher.Holder.Formula.Tuple.Length)
                        {
                            if (pendingKeys.Any(matcher.MatchesElement))
                            {
                                if (aliasMap.ContainsKey(matcher.Holder.Formula.Cell.Address))
                                {
                                    aliasMap[matcher.Holder.Formula.Cell.Address] = matcher.Holder.Formula.Tuple[matcher.TupleIndex].Element;
                                }
                                else
                                {
                                    aliasMap.Add(matcher.Holder.Formula.Cell.Address, matcher.Holder.Formula.Tuple[matcher.TupleIndex].Element);
                                }
                                break;
                            }
                            matcher.TupleIndex++;
                        }
                        break;
                    }
                    // Without column definitions, each formula contributes one tuple made of its
                    // members on hierarchies that are neither on rows nor in the where clause.
                    Pelbedex.TM1.MDX.Tuple tuple = new Pelbedex.TM1.MDX.Tuple();
                    ElementNameMatcher nameMatcher = new ElementNameMatcher();
                    nameMatcher.Holder = holder;
                    nameMatcher.TupleIndex = 0;
                    while (nameMatcher.TupleIndex < nameMatcher.Holder.Formula.Tuple.Length)
                    {
                        // If a member matches pendingKeys, the formula's element is recorded in
                        // aliasMap and the partial tuple is cleared. The formula then adds no
                        // column, so the retried query leaves it out.
                        if (pendingKeys.Any(nameMatcher.MatchesElementName))
                        {
                            if (aliasMap.ContainsKey(nameMatcher.Holder.Formula.Cell.Address))
                            {
                                aliasMap[nameMatcher.Holder.Formula.Cell.Address] = nameMatcher.Holder.Formula.Tuple[nameMatcher.TupleIndex].Element;
                            }
                            else
                            {
                                aliasMap.Add(nameMatcher.Holder.Formula.Cell.Address, nameMatcher.Holder.Formula.Tuple[nameMatcher.TupleIndex].Element);
                            }
                            tuple.Members.Clear();
                            break;
                        }
                        if (!rowHierarchies.Contains(nameMatcher.Holder.Formula.Tuple[nameMatcher.TupleIndex].HierarchyExpression) && !whereHierarchies.Contains(nameMatcher.Holder.Formula.Tuple[nameMatcher.TupleIndex].HierarchyExpression))
                        {
                            // Members whose element equals the name of ExcelError.ExcelErrorValue
                            // are left out of the tuple.
                            if (nameMatcher.Holder.Formula.Tuple[nameMatcher.TupleIndex].Element != ExcelError.ExcelErrorValue.ToString())
                            {
                                tuple.AddMember(nameMatcher.Holder.Formula.Tuple[nameMatcher.TupleIndex] as Pelbedex.TM1.Member);
                            }
                        }
                        nameMatcher.TupleIndex++;
                    }
                    if (tuple.Members.Count > 0)
                    {
                        // tupleColumns records the sheet column of each tuple in the order the
                        // tuples are added, which is the order the cell values are read back
                        // below.
                        tupleColumns.Add(holder.Formula.Cell.Column);
                        columnAxis.AddTuple(tuple);
                    }
                }
            }
            bool rowsOnly = false;
            // With no tuples and no column expression there is no column axis to query, so only
            // the row set is evaluated.
            if (columnAxis.Tuples.Count == 0 && string.IsNullOrEmpty(columnAxis.HierarchyExpression))
            {
                Pelbedex.TM1.AddIn.Debug(Localization.Messages.LogNoColumnTuples(), new object[]{reportName, worksheet.Name});
                rowsOnly = true;
            }
            bool suppressRows = false;
            if (zeroSuppression == Pelbedex.TM1.AF.ZeroSuppressionOptions.ZeroSuppressionOnRow || zeroSuppression == Pelbedex.TM1.AF.ZeroSuppressionOptions.ZeroSuppressionOnRowAndColumn)
            {
                suppressRows = true;
            }
            Pelbedex.TM1.MDX.Axis rowAxis = new Pelbedex.TM1.MDX.Axis(suppressRows);
            string rowSetExpression = stringBuilder.ToString();
            if (!string.IsNullOrEmpty(filter))
            {
                // The filter is a template in which the placeholder is replaced by the whole row
                // set expression.
                rowSetExpression = filter.Replace(Localization.Messages.FilterPlaceholder(), rowSetExpression);
            }
            rowAxis.SetHierarchyExpression(rowSetExpression);
            // The column axis is added before the row axis, so Axes[0] is columns and Axes[1] is
            // rows in every use of the cellset below.
            mdxQuery.AddAxis(columnAxis);
            mdxQuery.AddAxis(rowAxis);
            mdxQuery.AddMembersToWhere(whereMembers);
            // Once the retries are used up, the final query is marked to ignore bad tuples instead
            // of failing again.
            if (retryAttempts >= maxRetries)
            {
                mdxQuery.IgnoreBadTuples = true;
            }
            string mdx = mdxQuery.ToMDX();
            stopwatch.Stop();
            Pelbedex.TM1.AddIn.Debug(Localization.Messages.LogQueryBuilt(), new object[]{reportName, stopwatch.ElapsedMilliseconds});
            Pelbedex.TM1.AddIn.Trace(Localization.Messages.LogQueryText(), new object[]{reportName, mdx});
            Pelbedex.TM1.API.Cellset cellset = new Pelbedex.TM1.API.Cellset();
            try
            {
                stopwatch.Restart();
                // A rows-only result becomes a two-axis cellset with only Axes[1] filled, leaving
                // Axes[0] null and no cell values to cache.
                if (rowsOnly)
                {
                    var setTask = instance.ExecuteMDXSetExpressionActiveForm(rowSetExpression);
                    setTask.Wait();
                    Pelbedex.TM1.API.MDXSetExpressionResult setResult = setTask.Result;
                    cellset.Axes = new Pelbedex.TM1.API.Axis[2];
                    cellset.Axes[1] = new Pelbedex.TM1.API.Axis();
                    cellset.Axes[1].Cardinality = setResult.Cardinality;
                    cellset.Axes[1].Tuples = setResult.Tuples;
                }
                else
                {
                    cellset = instance.ExecuteMDXActiveForm(mdx);
                }
                stopwatch.Stop();
                Pelbedex.TM1.AddIn.Debug(Localization.Messages.LogQueryExecuted(), new object[]{reportName, stopwatch.ElapsedMilliseconds});
                // An empty result gives each row definition a single empty element. The method
                // then returns without writing the sheet or storing view state.
                if (!rowsOnly && cellset.Cells != null && cellset.Cells.Length == 0)
                {
                    Pelbedex.TM1.AddIn.Debug(Localization.Messages.LogEmptyCellset(), new object[]{reportName});
                    foreach (Pelbedex.TM1.AF.TM1RptRow emptyRow in (from r in items
                        where r is Pelbedex.TM1.AF.TM1RptRow
                        select r).Cast<Pelbedex.TM1.AF.TM1RptRow>())
                    {
                        emptyRow.Elements.Clear();
                        emptyRow.Elements.Add(Localization.Messages.Empty());
                    }
                    return;
                }
                if (retryAttempts < maxRetries)
                {
                    // Caching walks the cells row by row from FormatIndex and takes each cell's
                    // sheet column from tupleColumns.
                    int cellRow = rewriter.FormatIndex;
                    int cellIndex = 0;
                    if (columnAsRpt && !rowsOnly)
                    {
                        // With column definitions, one sheet column per column tuple is appended,
                        // starting at the column range's column.
                        for (int columnIndex = range.Column; columnIndex < cellset.Axes[0].Cardinality + range.Column; columnIndex++)
                        {
                            tupleColumns.Add(columnIndex);
                        }
                    }
                    if (cellset.Cells != null)
                    {
                        foreach (Pelbedex.TM1.API.Cell cell in cellset.Cells)
                        {
                            int cellColumn = tupleColumns[cellIndex];
                            string cacheKey = string.Format(Localization.Messages.CellCacheKeyFormat(), new object[]{workbook.Name, worksheet.Name, cellRow, cellColumn});
                            CellCache.TryAdd(cacheKey, cell);
                            // The row advances after the last column of a row. For example, with
                            // three tuple columns cellIndex runs 0, 1, 2; on 2 the row advances
                            // and the index returns to 0. With a single column, every cell moves
                            // to the next row.
                            if (tupleColumns.Count == 1 || cellIndex > 0 && cellIndex % (tupleColumns.Count - 1) == 0)
                            {
                                cellRow++;
                                cellIndex = -1;
                            }
                            cellIndex++;
                        }
                    }
                }
                try
                {
                    // Display information is derived from the expand-above flags. Failures here
                    // are logged and the render continues.
                    cellset.Axes[1].DisplayInfoIndent(rowExpandAbove);
                    cellset.Axes[1].DisplayInfoExpanded(rowExpandAbove);
                    if (columnAsRpt)
                    {
                        cellset.Axes[0].DisplayInfoIndent(columnExpandAbove);
                        cellset.Axes[0].DisplayInfoExpanded(columnExpandAbove);
                    }
                }
                catch (Exception displayException)
                {
                    Pelbedex.TM1.AddIn.Error(displayException, Localization.Messages.DisplayInfoError(), new object[]{reportName});
                }
            }
            catch (Pelbedex.TM1.API.APIException apiException)
            {
                // For a 400 response, InvalidMemberPattern picks the rejected member out of the
                // message as group 1. The member is added to pendingKeys so the next attempt
                // excludes it through aliasMap.
                if (apiException.StatusCode == 400)
                {
                    Match match = new Regex(Localization.Messages.InvalidMemberPattern(), RegexOptions.IgnoreCase).Match(apiException.Message);
                    bool memberFound = false;
                    if (match.Success && match.Groups.Count > 1)
                    {
                        pendingKeys.Add(match.Groups[1].Value);
                        memberFound = true;
                    }
                    // The retry restores the stored row set at drillIndex so a drill is reapplied
                    // from the saved state, then renders again. On a full render previousRowSet is
                    // empty, but the recursive full render recreates the lists at its start. After
                    // the recursive call returns, this call still logs and returns.
                    if (retryAttempts < maxRetries & memberFound)
                    {
                        retryAttempts++;
                        Pelbedex.TM1.AddIn.Debug(Localization.Messages.LogRetryWithoutMember(), new object[]{reportName, worksheet.Name, match.Groups[1].Value});
                        if (!string.IsNullOrEmpty(previousRowSet))
                        {
                            rowLabelsByView[reportName][drillIndex] = previousRowSet;
                        }
                        if (columnDrillIndex >= 0)
                        {
                            columnLabelsByView[reportName][columnDrillIndex] = previousColumnSet;
                        }
                        RenderActiveForm(worksheet, name, selectedElement, useAttributes);
                    }
                }
                Pelbedex.TM1.AddIn.Warn(apiException, Localization.Messages.QueryFailed(), new object[]{reportName, worksheet.Name});
                return;
            }
            try
            {
                int rowIndex = 0;
                // Each row definition's element is taken from the first row tuple, whose member at
                // index i belongs to the i-th row hierarchy. That member's alias attribute is used
                // when it exists, and its name otherwise.
                foreach (Pelbedex.TM1.AF.TM1RptRow rptRow in (from r in items
                    where r is Pelbedex.TM1.AF.TM1RptRow
                    select r).Cast<Pelbedex.TM1.AF.TM1RptRow>())
                {
                    rptRow.Elements.Clear();
                    if (string.IsNullOrEmpty(rowAliases[rowIndex]))
                    {
                        rptRow.Elements.Add(cellset.Axes[1].Tuples[0].Members[rowIndex].Name);
                    }
                    else if (cellset.Axes[1].Tuples[0].Members[rowIndex].Attributes.ContainsKey(rowAliases[rowIndex]))
                    {
                        rptRow.Elements.Add(cellset.Axes[1].Tuples[0].Members[rowIndex].Attributes[rowAliases[rowIndex]]);
                    }
                    else
                    {
                        rptRow.Elements.Add(cellset.Axes[1].Tuples[0].Members[rowIndex].Name);
                    }
                    rowIndex++;
                }
            }
            catch (Exception rowException)
            {
                Pelbedex.TM1.AddIn.Error(rowException, Localization.Messages.RowElementsError(), new object[]{reportName});
            }
            if (columnAsRpt && cellset != null && !rowsOnly)
            {
                Range targetRange;
                for (int index = 0; index < columns.Count; index++)
                {
                    // Column header values come from the first column tuple in the same way: the
                    // alias attribute if present, else the member name.
                    if (cellset.Axes[0].Tuples[0].Members[index].Attributes.ContainsKey(columnAliases[index]))
                    {
                        columns[index].Value = cellset.Axes[0].Tuples[0].Members[index].Attributes[columnAliases[index]];
                    }
                    else
                    {
                        columns[index].Value = cellset.Axes[0].Tuples[0].Members[index].Name;
                    }
                }
                // With more than one column tuple, room is made to the right of the first column.
                // For example, four tuples with the column range at column C insert cells D
                // through F from the header row down to FormatIndex, shifting existing cells
                // right.
                if (cellset.Axes[0].Cardinality > 1)
                {
                    targetRange = worksheet.Range[worksheet.Cells[range.Row, range.Column + 1], worksheet.Cells[rewriter.FormatIndex, range.Column + cellset.Axes[0].Tuples.Length - 1]];
                    targetRange.Insert(XlInsertShiftDirection.xlShiftToRight);
                    if (cellset.Axes[0].Tuples.Length > 1)
                    {
                        targetRange = worksheet.Range[worksheet.Cells[range.Row, range.Column + 1], worksheet.Cells[range.Row + columns.Count - 1, range.Column + cellset.Axes[0].Tuples.Length - 1]];
                        // Headers for the added columns are written as a matrix, one row per
                        // column definition.
                        targetRange.Value2 = cellset.Axes[0].BuildElementsMatrix(columnAliases, true);
                        Range sourceRange = worksheet.Range[worksheet.Cells[rewriter.FormatIndex, range.Column], worksheet.Cells[rewriter.FormatIndex, range.Column]];
                        Range pasteRange = worksheet.Range[worksheet.Cells[rewriter.FormatIndex, range.Column + 1], worksheet.Cells[rewriter.FormatIndex, range.Column + cellset.Axes[0].Tuples.Length - 1]];
                        // The first data column's cell at FormatIndex is copied across the new
                        // columns through the clipboard, which also changes the selection.
                        sourceRange.Copy();
                        pasteRange.Select();
                        pasteRange.PasteSpecial(XlPasteType.xlPasteAll, XlPasteSpecialOperation.xlPasteSpecialOperationNone);
                    }
                }
                try
                {
                    Pelbedex.TM1.AF.Extensions.UpdateDrillableCellsOnColumns(cellset.Axes[0], worksheet.Name, range.Row, range.Column, reportName, columnDrills);
                }
                catch (Exception drillException)
                {
                    Pelbedex.TM1.AddIn.Error(drillException, Localization.Messages.ColumnDrillError(), new object[]{reportName});
                }
                try
                {
                    targetRange = worksheet.Range[worksheet.Cells[range.Row, range.Column], worksheet.Cells[range.Row + columns.Count - 1, range.Column + cellset.Axes[0].Tuples.Length - 1]];
                    // The header block's number formats come from BuildExpandedMatrix using the
                    // column drill flags.
                    targetRange.NumberFormat = cellset.Axes[0].BuildExpandedMatrix(columnDrills, true);
                }
                catch (Exception formatException)
                {
                    Pelbedex.TM1.AddIn.Error(formatException, Localization.Messages.ColumnFormatError(), new object[]{reportName});
                }
                // Redefining the column range name to cover all column tuples, from the header row
                // down to FormatIndex, lets the next render find the widened block.
                targetRange = worksheet.Range[worksheet.Cells[range.Row, range.Column], worksheet.Cells[rewriter.FormatIndex, range.Column + cellset.Axes[0].Tuples.Length - 1]];
                worksheet.Names.Add(Localization.Messages.ColumnRangePrefix() + reportName, targetRange);
            }
            // With more than one row tuple, new rows are inserted below the template row at
            // FormatIndex.
            if (cellset != null && cellset.Axes.Length != 0 && cellset.Axes[1].Cardinality > 1)
            {
                stopwatch.Restart();
                Pelbedex.TM1.AddIn.Debug(Localization.Messages.LogInsertRows(), new object[]{reportName, cellset.Axes[1].Cardinality});
                // For example, FormatIndex 10 and five row tuples insert rows 11 to 14, so the
                // template row plus the new rows hold all five tuples.
                string rowsAddress = string.Format(Localization.Messages.RowsAddressFormat(), rewriter.FormatIndex + 1, rewriter.FormatIndex + cellset.Axes[1].Tuples.Length - 1);
                worksheet.Rows[rowsAddress].Insert(XlInsertShiftDirection.xlShiftDown);
                Range rowsTarget = worksheet.Range[worksheet.Cells[rewriter.FormatIndex + 1, firstRowColumn], worksheet.Cells[rewriter.FormatIndex + cellset.Axes[1].Tuples.Length - 1, lastRowColumn]];
                Pelbedex.TM1.AddIn.Debug(Localization.Messages.LogWriteRowElements(), new object[]{reportName});
                // Only the new rows are written here; the first tuple's members went to the row
                // definitions' Elements above.
                rowsTarget.Value2 = cellset.Axes[1].BuildElementsMatrix(rowAliases, false);
                Pelbedex.TM1.AddIn.Debug(Localization.Messages.LogCreateRowMembers(), new object[]{reportName});
                Pelbedex.TM1.AF.Extensions.CreateActiveFormMembers(cellset.Axes[1], items.Select(o => o.Cell.Address).ToArray<string>(), rowAliases);
                try
                {
                    if (cellset.Axes[1].Cardinality > 1)
                    {
                        Pelbedex.TM1.AddIn.Debug(Localization.Messages.LogCopyRowFormats(), new object[]{reportName});
                        // Formats right of the row block in the template row are copied down to
                        // every new row. The copy runs through the clipboard and changes the
                        // selection.
                        Range formatSource = worksheet.Range[worksheet.Cells[rewriter.FormatIndex, lastRowColumn + 1], worksheet.Cells[rewriter.FormatIndex, worksheet.UsedRange.Columns.Count]];
                        Range formatTarget = worksheet.Range[worksheet.Cells[rewriter.FormatIndex + 1, lastRowColumn + 1], worksheet.Cells[rewriter.FormatIndex + cellset.Axes[1].Cardinality - 1, worksheet.UsedRange.Columns.Count]];
                        formatSource.Copy();
                        formatTarget.Select();
                        formatTarget.PasteSpecial(XlPasteType.xlPasteAll, XlPasteSpecialOperation.xlPasteSpecialOperationNone);
                        // Columns left of the row block are copied down the same way when there
                        // are any.
                        if (firstRowColumn > 1)
                        {
                            Pelbedex.TM1.AddIn.Debug(Localization.Messages.LogCopyLeadingFormats(), new object[]{reportName});
                            formatSource = worksheet.Range[worksheet.Cells[rewriter.FormatIndex, 1], worksheet.Cells[rewriter.FormatIndex, firstRowColumn - 1]];
                            formatSource.Copy();
                            Range leadingTarget = worksheet.Range[worksheet.Cells[rewriter.FormatIndex + 1, 1], worksheet.Cells[rewriter.FormatIndex + cellset.Axes[1].Cardinality - 1, firstRowColumn - 1]];
                            leadingTarget.Select();
                            leadingTarget.PasteSpecial(XlPasteType.xlPasteAll, XlPasteSpecialOperation.xlPasteSpecialOperationNone);
                        }
                    }
                }
                catch (Exception rowFormatException)
                {
                    Pelbedex.TM1.AddIn.Error(rowFormatException, Localization.Messages.RowFormatError(), new object[]{reportName});
                }
                stopwatch.Stop();
                Pelbedex.TM1.AddIn.Debug(Localization.Messages.LogRowsRendered(), new object[]{reportName, stopwatch.ElapsedMilliseconds});
            }
            // The row range name spans the template row plus one row per row tuple, taken as
            // entire rows, so later renders can find the block.
            Range rowsRange = worksheet.Range[worksheet.Cells[rewriter.FormatIndex, 1], worksheet.Cells[rewriter.FormatIndex + cellset.Axes[1].Cardinality - 1, worksheet.UsedRange.Columns.Count]];
            worksheet.Names.Add(Localization.Messages.RowRangePrefix() + reportName, rowsRange.EntireRow);
            try
            {
                Pelbedex.TM1.AddIn.Debug(Localization.Messages.LogUpdateRowDrills(), new object[]{reportName});
                // Row drill cells are registered from FormatIndex at the first row column, using
                // the per-row drill flags.
                Pelbedex.TM1.AF.Extensions.UpdateDrillableCellsOnRows(cellset.Axes[1], worksheet.Name, rewriter.FormatIndex, firstRowColumn, reportName, rowDrills);
            }
            catch (Exception rowDrillException)
            {
                Pelbedex.TM1.AddIn.Error(rowDrillException, Localization.Messages.RowDrillError(), new object[]{reportName});
            }
            Pelbedex.TM1.AddIn.Debug(Localization.Messages.LogStoreViewState(), new object[]{reportName});
            // Records the rendered layout: start row, view, column range position, row and column
            // definition counts, and the cellset. dataStartColumn and headerRow are 0 when there
            // is no column range.
            ViewState viewState = new ViewState();
            viewState.startRow = rewriter.FormatIndex;
            viewState.report = tm1RptView;
            viewState.showTotals = columnAsRpt;
            viewState.dataStartColumn = range == null ? 0 : range.Column;
            viewState.headerRow = range == null ? 0 : range.Row;
            viewState.indentFlags = rowIndents;
            viewState.cellsetData = cellset;
            viewState.viewName = reportName;
            viewState.rowDimensionCount = rowCount;
            viewState.labelColumn = firstRowColumn;
            viewState.columnDimensionCount = columns.Count;
            viewState.indentLevels = rowColumns;
            viewState.totalsColumn = lastRowColumn;
            viewState.numberFormatFlags = rowDrills;
            Pelbedex.TM1.AddIn.Debug(Localization.Messages.LogViewStateStored(), new object[]{reportName});
            // The state is queued in pendingBlocks for processing after the render.
            pendingBlocks.Add(viewState);
        }
    }
}
