/*
 * Renders one named report on an Excel worksheet from a TM1 cube. It reads the report's row,
 * column and formula items, turns them into MDX session sets and a two-axis query, runs the query,
 * and writes the result back to the sheet. Writing back means filling row items, inserting rows
 * and columns, copying formatting and defining names. State is shared through static collections
 * of RxReports: items, columns and views keyed by "book_sheet_report", per-report lists of subset
 * expressions, ignored dimensions and cells, a cell cache, a retry counter and the result list. A
 * call without an active element builds fresh session sets and stores their names; a later call
 * with an active element extends one stored expression, so the fresh call must come first.
 */
using Pelbedex.TM1;
using Pelbedex.TM1.AF;
using Pelbedex.TM1.API;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using API = Pelbedex.TM1.API;
using DB = Pelbedex.TM1.DB;

namespace Rx.Connect {
    partial class RxReports {
        /// <summary>
        /// Renders the report named by reference; activeElement is null for a full build, and
        /// refresh is only handed on to the retry call.
        /// </summary>
        private static void RenderReport(Worksheet sheet, string reference, ActiveFormElement activeElement, bool refresh) {
            var startRow = 0;
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            // Only the text after the last '!' is kept, so a sheet-qualified name and a bare name
            // both work. The report name then skips the first 13 characters of the range name, and
            // a shorter range name makes Substring throw.
            var rangeName = reference.Split('!').Last();
            var reportName = rangeName.Substring(13);
            startRow = sheet.Range[rangeName].Row;
            AddIn.Info("{0} {1}", reference, reportName);
            // A full render starts the stored row and column subset lists empty, because later
            // steps append to them in item order. An active-element render instead indexes into
            // the lists left by the previous render.
            if (activeElement == null) {
                rowSubsets[reportName] = new List<string>();
                columnSubsets[reportName] = new List<string>();
            }
            var book = sheet.Parent as Workbook;
            // Items, columns and views are all looked up under this key, so a report is tied to
            // both its workbook and its sheet name.
            var reportKey = string.Format("{0}_{1}_{2}", book.Name, sheet.Name, reportName);
            if (!reportItems.ContainsKey(reportKey)) {
                AddIn.Error("Not possible to find Report wrappper for key {0}", reportKey);
                return;
            }
            var instance = default(API.Instance);
            // Ordering by Index fixes the order of row sets, aliases and flags, and every parallel
            // list below follows it.
            var items = (from n in reportItems[reportKey] orderby n.Index ascending select n).ToList();
            // startRow ends as the named range's row plus the number of items. For example, a
            // range on row 4 with 5 items gives row 9, the first result row used for cell keys,
            // insertions and names.
            items.ForEach(delegate(IRptItem n) {
                startRow++;
            } );
            // These lists are parallel: position i holds the value for the i-th row item or column
            // definition in Index order.
            var rowIndent = new List<bool>();
            var rowExabove = new List<bool>();
            var columnExabove = new List<bool>();
            var rowDrill = new List<bool>();
            var columnDrill = new List<bool>();
            var cubeDimensions = new List<string>();
            var rowAliases = new List<string>();
            var columnAliases = new List<string>();
            var hasRowSet = false;
            var rowCount = 0;
            var cube = "";
            var zeroSuppression = ZeroSuppressionOptions.NoZeroSuppression;
            // Both stay -1 when the report has no row items.
            var firstRowColumn = -1;
            var lastRowColumn = -1;
            var rowHierarchies = new List<string>();
            var columnHierarchies = new List<string>();
            var whereHierarchies = new List<string>();
            var rowSet = new StringBuilder(250);
            var filter = "";
            var columns = new List<TM1RptColumn>();
            var useColumns = false;
            var usedColumnHierarchies = new List<string>();
            var view = default(TM1RptView);
            var previousRowSet = "";
            var changedRowIndex = -1;
            var previousColumnSet = "";
            var changedColumnIndex = -1;
            var rowColumns = new List<int>();
            var titleCell = (Microsoft.Office.Interop.Excel.Range)null;
            // If the "RptHTitle" name is missing, the sheet range lookup throws. titleCell then
            // stays null and useColumns stays false, so the report runs with rows only. An error
            // thrown after useColumns is set turns it back to false, so the report also runs with
            // rows only.
            try {
                var titleName = string.Format("{0}RptHTitle", reportName);
                titleCell = sheet.Range[titleName];
                useColumns = true;
                columns = (from n in reportColumns[reportKey] orderby n.Index ascending select n).Cast<TM1RptColumn>().ToList();
                if (columns.Count > 0) {
                    foreach (TM1RptColumn column in columns) {
                        columnAliases.Add(column.Alias);
                        columnDrill.Add(column.Drill);
                        columnExabove.Add(column.Exabove);
                        var columnMember = new Member(column.Dimension, column.Hierarchy);
                        columnHierarchies.Add(columnMember.HierarchyExpression);
                    }
                }
            } catch {
                useColumns = false;
            }
            // A missing view, unknown instance or failed dimension lookup ends the render here,
            // before any subset is created.
            try {
                view = reportViews[reportKey];
                instance = Pelbedex.TM1.API.Instances.Current[view.Instance];
                zeroSuppression = view.ZeroSuppression;
                cube = view.Cube;
                filter = view.Filter;
                cubeDimensions.Clear();
                foreach (String dimension in instance.CubeDimensions(cube)) {
                    cubeDimensions.Add(dimension);
                }
            }
            catch(Exception ex) {
                AddIn.Error(ex, "Initialization of Report wrapper failed for worksheet {0} and report {1}", sheet.Name, reportName);
                return;
            }
            // Each row item adds one comma-separated set to the row axis.
            foreach (TM1RptRow row in (from n in items where n.Type == IRptTypes.rt_row select n).Cast<TM1RptRow>()) {
                // lastRowColumn counts up from the first row's column rather than reading each
                // row's own column. Three rows starting at column 2 give columns 2 to 4.
                if (firstRowColumn == -1) {
                    firstRowColumn = row.Cell.Column;
                    lastRowColumn = row.Cell.Column;
                } else {
                    lastRowColumn++;
                }
                rowColumns.Add(row.Cell.Column);
                rowExabove.Add(row.Exabove);
                rowIndent.Add(row.Indent);
                rowDrill.Add(row.Drill);
                var rowMember = new Member(row.Dimension, row.Hierarchy);
                rowHierarchies.Add(rowMember.HierarchyExpression);
                // Active-element render: session sets already exist, so the stored expressions are
                // reused, and only the one at the changed position is extended.
                if (activeElement != null) {
                    rowCount++;
                    rowAliases.Add(row.Alias);
                    // activeElement.Column is matched against the zero-based row position, not a
                    // sheet column.
                    if (activeElement.Column == (rowCount - 1)) {
                        var expression = "";
                        // For stored set S and member M, the new expression is "{ S + {M} }", or
                        // "{ S EXCEPT {M} }" when the row excludes members above.
                        var op = (row.Exabove == true) ? "EXCEPT" : "+";
                        changedRowIndex = rowCount - 1;
                        // The old expression is kept so the retry path can restore it before
                        // rendering again.
                        previousRowSet = rowSubsets[reportName][changedRowIndex];
                        expression = string.Format("{{ {0} {2} {{{1}}} }}", rowSubsets[reportName][changedRowIndex], activeElement.Member.UniqueName, op);
                        // Writing the extended expression back makes later active-element renders
                        // build on it.
                        rowSubsets[reportName][changedRowIndex] = expression;
                    }
                    if (hasRowSet) {
                        rowSet.Append(",");
                    }
                    rowSet.Append(rowSubsets[reportName][rowCount - 1]);
                    hasRowSet = true;
                } else {
                    rowCount++;
                    rowAliases.Add(row.Alias);
                    if (hasRowSet) {
                        rowSet.Append(",");
                    }
                    var setExpression = "";
                    // Set source priority: listed sub elements first, then raw MDX, then a named
                    // subset, then all members of the hierarchy.
                    if (row.SubElements.Count > 0) {
                        setExpression = "{";
                        var hasElement = false;
                        for (int i = 0; i < row.SubElements.Count; i++) {
                            var element = row.SubElements[i];
                            // Entries equal to the name of ExcelError.ExcelErrorValue are skipped.
                            // Elements A, that name and B give "{D:H:A,D:H:B}" with escaped names,
                            // and if every entry is skipped the result is "{}".
                            if (element != ExcelError.ExcelErrorValue.ToString())
                            {
                                if (hasElement)
                                {
                                    setExpression = string.Format("{0},", setExpression);
                                }
                                setExpression = string.Format("{0}{1}:{2}:{3}", setExpression, MemberHelper.EscapeMDXName(row.Dimension), MemberHelper.EscapeMDXName(row.Hierarchy), MemberHelper.EscapeMDXName(element));
                                hasElement = true;
                            }
                        }
                        setExpression = string.Format("{0}}}", setExpression);
                    } else if (!string.IsNullOrEmpty(row.MDX)) {
                        // Row MDX is used exactly as written, without escaping.
                        setExpression = string.Format("{0}", row.MDX);
                    } else if (!string.IsNullOrEmpty(row.Subset)) {
                        setExpression = string.Format("{{TM1SubsetAll([{0}].[{1}].[{2}])}}", MemberHelper.EscapeMDXName(row.Dimension), MemberHelper.EscapeMDXName(row.Hierarchy), MemberHelper.EscapeMDXName(row.Subset));
                    } else {
                        setExpression = string.Format("{{TM1SubsetAll([{0}].[{1}])}}", MemberHelper.EscapeMDXName(row.Dimension), MemberHelper.EscapeMDXName(row.Hierarchy));
                    }
                    AddIn.Debug("Create session subset dimension {0} and hierarchy {1} with expression {2} and exceptHierarchy {3}", row.Dimension, row.Hierarchy, setExpression, row.Exabove);
                    // The final argument is true for rows and false for columns below. The
                    // server-side set's unique name, not the expression, is what goes into the
                    // query.
                    var subset = instance.CreateSessionSet(row.Dimension, row.Hierarchy, setExpression, row.Exabove, true).Result;
                    AddIn.Debug("Created session subset unique name {0}, expression {1}, element {2}", subset.UniqueName, subset.Expression, subset.Elements.Count());
                    rowSet.Append(string.Format("{0}", subset.UniqueName));
                    // Appending at the row's position keeps rowSubsets aligned with row order,
                    // which the active-element path relies on.
                    rowSubsets[reportName].Add(string.Format("{0}", subset.UniqueName));
                    hasRowSet = true;
                }
            }

            var whereMembers = new List<Member>();
            // Groups the distinct members of every data formula's tuple by hierarchy expression.
            var membersByHierarchy = new Dictionary<string, List<Member>>();
            foreach (var formula in (from n in items where n.Type == IRptTypes.rt_row_data select n).Cast<DB.DBFormula>()) {
                foreach (var member in formula.Tuple) {
                    if (!membersByHierarchy.ContainsKey(member.HierarchyExpression)) {
                        membersByHierarchy.Add(member.HierarchyExpression, new List<Member>());
                    }
                    if (!membersByHierarchy[member.HierarchyExpression].Contains(member)) {
                        membersByHierarchy[member.HierarchyExpression].Add(member);
                    }
                }
            }
            AddIn.Debug("AddInCache {0} {1} add rows include {2} members", sheet.Name, reportName, membersByHierarchy.Count());
            foreach (string hierarchy in membersByHierarchy.Keys) {
                AddIn.Debug("Member unique name is for dimension {0} is {1}", hierarchy, membersByHierarchy[hierarchy].Count);
                // A hierarchy that is on neither axis and has exactly one distinct member across
                // all formulas becomes a slicer member. Hierarchies with several members stay in
                // the formula tuples and end up on the column axis.
                if (!rowHierarchies.Contains(hierarchy) && !columnHierarchies.Contains(hierarchy) && membersByHierarchy[hierarchy].Count == 1) {
                    whereHierarchies.Add(hierarchy);
                    whereMembers.AddRange(membersByHierarchy[hierarchy]);
                }
            }
            // With no column axis, if every formula hierarchy is already a row or slicer
            // hierarchy, the last slicer member is dropped. Nothing is removed when
            // whereHierarchies is empty, which happens when the formulas only use row hierarchies.
            if (!useColumns && (whereHierarchies.Count > 0) && (membersByHierarchy.Count == (rowHierarchies.Count + whereHierarchies.Count))) {
                AddIn.Debug("Remove the last column because it will be the an attribute column from SNAP");
                whereHierarchies.RemoveAt(whereHierarchies.Count - 1);
                whereMembers.RemoveAt(whereMembers.Count - 1);
            }
            var dataColumns = new List<int>();
            var query = new Pelbedex.TM1.MDX.MDXQuery(cube);
            var suppressColumns = false;
            if (useColumns) {
                // Column suppression applies only when a column axis is defined; row suppression
                // is decided separately below.
                if ((zeroSuppression == ZeroSuppressionOptions.ZeroSuppressionOnColumn) || (zeroSuppression == ZeroSuppressionOptions.ZeroSuppressionOnRowAndColumn)) {
                    suppressColumns = true;
                }
            }
            var columnAxis = new Pelbedex.TM1.MDX.Axis(suppressColumns);
            var columnSet = new StringBuilder(250);
            var elementSet = new StringBuilder(250);
            // Only formulas against the view's cube, compared case-insensitively, take part in the
            // column axis.
            foreach (var formula in (from n in items where n.Type == IRptTypes.rt_row_data select n).Cast<DB.DBFormula>()) {
                if (cube.Equals(formula.Cube, StringComparison.InvariantCultureIgnoreCase)) {
                    if (useColumns) {
                        // In column mode, only the formula in the title cell's column is used. The
                        // break at the end of this branch stops after it, so one formula shapes
                        // the whole column axis.
                        if (titleCell.Column != formula.Cell.Column) {
                            continue;
                        }
                        columnSet.Clear();
                        for (int c = 0; c < columns.Count; c++) {
                            var columnExpression = "";
                            if (activeElement != null) {
                                // Column definitions are stacked downward from the title row. With
                                // the title on row 5, definition c = 2 matches an active element
                                // on row 7.
                                if (activeElement.RptRowID == (titleCell.Row + c)) {
                                    var columnOp = ((columns[c].Exabove == true) ? "EXCEPT" : "+");
                                    changedColumnIndex = c;
                                    previousColumnSet = columnSubsets[reportName][c];
                                    columnExpression = string.Format("{{ {0} {2} {{{1}}} }}", columnSubsets[reportName][c], activeElement.Member.UniqueName, columnOp);
                                } else {
                                    columnExpression = columnSubsets[reportName][c];
                                }
                                AddIn.Debug("0 {0} {1} {2}", reportName, columns[c].Cell.Address, columnExpression);
                                columnSet.AppendFormat("{0},", columnExpression);
                                // Unchanged expressions are written back too, so the list stays
                                // complete for the next render.
                                columnSubsets[reportName][c] = columnExpression;
                            } else {
                                // Same source priority as rows. Here the trailing comma is trimmed
                                // after the loop instead of being added before each element.
                                if (columns[c].SubElements.Length > 0) {
                                    elementSet.Clear();
                                    elementSet.Append("{");
                                    for (int j = 0; j < columns[c].SubElements.Length; j++) {
                                        var columnElement = columns[c].SubElements[j];
                                        if (columnElement != ExcelError.ExcelErrorValue.ToString()) {
                                            elementSet.AppendFormat("{0}:{1}:{2},", MemberHelper.EscapeMDXName(columns[c].Dimension), MemberHelper.EscapeMDXName(columns[c].Hierarchy), MemberHelper.EscapeMDXName(columnElement));
                                        }
                                    }
                                    if (elementSet.ToString().EndsWith(",")) {
                                        elementSet.Remove((elementSet.Length - 1), 1);
                                    }
                                    elementSet.Append("}");
                                    columnExpression = elementSet.ToString();
                                } else if (!string.IsNullOrEmpty(columns[c].MDX)) {
                                    columnExpression = columns[c].MDX;
                                } else if (!string.IsNullOrEmpty(columns[c].Subset)) {
                                    columnExpression = string.Format("{{TM1SubsetAll([{0}].[{1}].[{2}])}}", MemberHelper.EscapeMDXName(columns[c].Dimension), MemberHelper.EscapeMDXName(columns[c].Hierarchy), MemberHelper.EscapeMDXName(columns[c].Subset));
                                } else {
                                    columnExpression = string.Format("{{TM1SubsetAll([{0}].[{1}])}}", MemberHelper.EscapeMDXName(columns[c].Dimension), MemberHelper.EscapeMDXName(columns[c].Hierarchy));
                                }
                                AddIn.Debug("0 {0} {1} {2}", reportName, columns[c].Cell.Address, columnExpression);
                                var columnSubset = instance.CreateSessionSet(columns[c].Dimension, columns[c].Hierarchy, columnExpression, columns[c].Exabove, false).Result;
                                columnSet.Append(string.Format("{0},", columnSubset.UniqueName));
                                // Appended in definition order, which relies on the list having
                                // been cleared by a full render.
                                columnSubsets[reportName].Add(string.Format("{0}", columnSubset.UniqueName));
                            }
                            var columnHierarchyMember = new Member(columns[c].Dimension, columns[c].Hierarchy);
                            usedColumnHierarchies.Add(columnHierarchyMember.HierarchyExpression);
                        }
                        // Every set was written with a trailing comma, so only the last one is
                        // trimmed.
                        if (columnSet.ToString().EndsWith(",")) {
                            columnSet.Remove((columnSet.Length - 1), 1);
                        }
                        columnAxis.SetHierarchyExpression(columnSet.ToString());
                        // Records the formula cell against the element of the first ignored
                        // dimension in its tuple. An existing entry for that address is
                        // overwritten.
                        for (var k = 0; k < formula.Tuple.Length; k++) {
                            if (ignoreErrorDimensions.Any(n => n.Equals(formula.Tuple[k].Name))) {
                                if (ignoredCells.ContainsKey(formula.Cell.Address)) {
                                    ignoredCells[formula.Cell.Address] = formula.Tuple[k].Element;
                                } else {
                                    ignoredCells.Add(formula.Cell.Address, formula.Tuple[k].Element);
                                }
                                break;
                            }
                        }
                        break;
                    }
                    // Without columns, each formula becomes one column tuple built from the
                    // members that are not on the row axis or in the slicer.
                    var tuple = new Pelbedex.TM1.MDX.Tuple();
                    for (var k = 0; k < formula.Tuple.Length; k++) {
                        var ignoreErrorsDim = ignoreErrorDimensions.Any(n => n.Equals(formula.Tuple[k].Name));
                        // A tuple touching an ignored dimension is emptied and abandoned, so its
                        // formula contributes no column and its cell is only recorded in
                        // ignoredCells.
                        if (ignoreErrorsDim) {
                            if (ignoredCells.ContainsKey(formula.Cell.Address)) {
                                ignoredCells[formula.Cell.Address] = formula.Tuple[k].Element;
                            } else {
                                ignoredCells.Add(formula.Cell.Address, formula.Tuple[k].Element);
                            }
                            tuple.Members.Clear();
                            break;
                        }
                        
                        // Members whose element is the ExcelErrorValue name are left out, like the
                        // skipped sub elements above.
                        if (!rowHierarchies.Contains(formula.Tuple[k].HierarchyExpression) && !whereHierarchies.Contains(formula.Tuple[k].HierarchyExpression) && formula.Tuple[k].Element != ExcelError.ExcelErrorValue.ToString()) {
                            tuple.AddMember(formula.Tuple[k] as Member);
                        }

                    }
                    if (tuple.Members.Count > 0) {
                        // dataColumns is appended in the same order as the tuples, so position i
                        // gives the sheet column of the i-th result column.
                        dataColumns.Add(formula.Cell.Column);
                        columnAxis.AddTuple(tuple);
                    }
                }
            }
            var emptyRows = false;
            // With neither tuples nor a column set there is no column axis. Only the row set is
            // evaluated then, and no data cells come back.
            if (columnAxis.Tuples.Count == 0 && string.IsNullOrEmpty(columnAxis.HierarchyExpression)) {
                AddIn.Debug("Row axis is empty. Apply activeform with existing hierarchy element to create the axis", reportName, sheet.Name);
                emptyRows = true;
            }
            var suppressRows = false;
            if ((zeroSuppression == ZeroSuppressionOptions.ZeroSuppressionOnRow) || (zeroSuppression == ZeroSuppressionOptions.ZeroSuppressionOnRowAndColumn)) {
                suppressRows = true;
            }
            var rowAxis = new Pelbedex.TM1.MDX.Axis(suppressRows);
            var rowExpression = rowSet.ToString();
            // The filter is a template whose "{SUBSET}" placeholder is replaced by the
            // comma-joined row sets.
            if (!string.IsNullOrEmpty(filter)) {
                rowExpression = filter.Replace("{SUBSET}", rowExpression);
            }
            rowAxis.SetHierarchyExpression(rowExpression);
            // Columns are added before rows, so result axis 0 is columns and axis 1 is rows; all
            // later reads rely on this order.
            query.AddAxis(columnAxis);
            query.AddAxis(rowAxis);
            query.AddMembersToWhere(whereMembers);
            // Once the retry limit is reached, the query is asked to ignore bad tuples instead of
            // failing.
            if (retryCount >= maxRetries) {
                query.IgnoreBadTuples = true;
            }
            var mdx = query.ToMDX();
            watch.Stop();
            AddIn.Info("Get mdx for Report {0} was {1}", reportName, watch.ElapsedMilliseconds);
            AddIn.Info("MDX is {0}", mdx);
            API.Cellset cellset = new Cellset();
            try {
                watch.Restart();
                // Only axis 1 is filled on this path. Axis 0 stays unset, which is why the column
                // code below requires !emptyRows.
                if (emptyRows) {
                    var setResult = instance.ExecuteMDXSetExpressionActiveForm(rowExpression).Result;
                    cellset.Axes = new API.Axis[2];
                    cellset.Axes[1] = new API.Axis();
                    cellset.Axes[1].Cardinality = setResult.Cardinality;
                    cellset.Axes[1].Tuples = setResult.Tuples;
                } else {
                    cellset = instance.ExecuteMDXActiveForm(mdx.ToString());
                }
                watch.Stop();
                AddIn.Info("ExecuteMDXActiveForm report {0} was {1}", reportName, watch.ElapsedMilliseconds);
                // An empty cell result clears each row item to one empty element and ends without
                // touching the sheet or recording a result.
                if (!emptyRows && (cellset.Cells != null) && (cellset.Cells.Length == 0)) {
                    AddIn.Info("Report {0} is empty. No rows or column returned", reportName);
                    foreach (TM1RptRow row in (from n in items where n.Type == IRptTypes.rt_row select n).Cast<TM1RptRow>()) {
                        row.Elements.Clear();
                        row.Elements.Add("");
                    }
                    return;
                }
                // Cells are cached only while retries remain, so a render that already uses
                // IgnoreBadTuples fills no cache.
                if (retryCount < maxRetries) {
                    var cellRow = startRow;
                    var cellIndex = 0;
                    // Column mode never adds to dataColumns in the formula loop. Here it gets one
                    // column per column tuple: a title in column 3 with 4 tuples gives columns 3
                    // to 6.
                    if (useColumns && !emptyRows) {
                        for (var col = titleCell.Column; col < (cellset.Axes[0].Cardinality + titleCell.Column); col++) {
                            dataColumns.Add(col);
                        }
                    }
                    if (cellset.Cells != null) {
                        foreach (API.Cell cell in cellset.Cells) {
                            // Cells arrive row by row. Cell i goes to column
                            // dataColumns[cellIndex] on the current row, starting at startRow.
                            var cellColumn = dataColumns[cellIndex];
                            var cellKey = string.Format("{0}_{1}_{2}_{3}", book.Name, sheet.Name, cellRow, cellColumn);
                            // TryAdd leaves an existing entry for the same key unchanged.
                            cellCache.TryAdd(cellKey, cell);
                            // The row advances after the last data column. With columns [5,6,7],
                            // index 2 gives 2 % 2 == 0, so the next cell starts column 5 on the
                            // next row; with a single column every cell is a new row.
                            if ((dataColumns.Count == 1) || (cellIndex > 0 && cellIndex % (dataColumns.Count - 1) == 0)) {
                                cellRow++;
                                cellIndex = -1;
                            }
                            cellIndex++;
                        }
                    }
                }
                try {
                    // The per-row exclude-above flags are passed as the display information; a
                    // failure here is logged and rendering continues.
                    cellset.Axes[1].DisplayInfoIndent(rowExabove);
                    cellset.Axes[1].DisplayInfoExpanded(rowExabove);
                    if (useColumns) {
                        cellset.Axes[0].DisplayInfoIndent(columnExabove);
                        cellset.Axes[0].DisplayInfoExpanded(columnExabove);
                    }
                }
                catch(Exception indentError) {
                    AddIn.Error(indentError, string.Format("Not possible to indent the row/column"));
                }
            } catch (API.APIException apiError) {
                // Only 400 errors that name a known dimension or member problem are retried. The
                // dimension the regex names becomes an ignored dimension. The changed row set is
                // restored first, so the retry starts from the state before this change.
                if (apiError.StatusCode == 400) {
                    var match = new Regex("Dimension '(\\w*)' is already defined in this set|Dimension '(\\w*)' appears more than once|The hierarchy of the tuple at position \\[(\\d*)\\] does not match the hierarchy of the set|Member '(.*)' was not found in dimension", RegexOptions.IgnoreCase).Match(apiError.Message);
                    var found = false;
                    // The dimension is named by the first or the second alternative.
                    var dimension = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
                    // Groups.Count counts every group in the pattern, so this test passes whenever
                    // the match succeeds. For the tuple-position and member-not-found messages,
                    // neither name group matches, and the added dimension is an empty string.
                    if (match.Success && match.Groups.Count > 1) {
                        ignoreErrorDimensions.Add(dimension);
                        found = true;
                    }
                    // The retry runs only for a recognised message while the shared counter is
                    // below the limit. Each retry increments the counter, which bounds the
                    // recursion.
                    if ((retryCount < maxRetries) & found) {
                        retryCount++;
                        AddIn.Info("{0} {1} Dimension {2} is already defined and was removed from MDX", reportName, sheet.Name, dimension);
                        if (changedRowIndex >= 0) {
                            rowSubsets[reportName][changedRowIndex] = previousRowSet;
                        }
                        if (changedColumnIndex >= 0) {
                            columnSubsets[reportName][changedColumnIndex] = previousColumnSet;
                        }
                        // The retry re-renders with the same arguments and the enlarged ignore
                        // list. When it returns, this call still logs the error and returns, so
                        // only the retried render writes to the sheet.
                        RenderReport(sheet, reference, activeElement, refresh);
                    }
                }
                // Every API error reaches this log, including ones already handled by a retry.
                AddIn.Info(apiError, "Not possible to execute Active Form with MDX {0}", mdx.ToString());
                return;
            }
            try {
                var rowIndex = 0;
                // Row items are filled from the first row tuple only; the remaining tuples are
                // written into inserted rows further down.
                foreach (TM1RptRow resultRow in (from n in items where n.Type == IRptTypes.rt_row select n).Cast<TM1RptRow>()) {
                    resultRow.Elements.Clear();
                    // An empty alias, or an alias the member has no attribute for, falls back to
                    // the member name.
                    if (string.IsNullOrEmpty(rowAliases[rowIndex])) {
                        resultRow.Elements.Add(cellset.Axes[1].Tuples[0].Members[rowIndex].Name);
                    } else if (cellset.Axes[1].Tuples[0].Members[rowIndex].Attributes.ContainsKey(rowAliases[rowIndex])) {
                        resultRow.Elements.Add(cellset.Axes[1].Tuples[0].Members[rowIndex].Attributes[rowAliases[rowIndex]]);
                    } else {
                        resultRow.Elements.Add(cellset.Axes[1].Tuples[0].Members[rowIndex].Name);
                    }
                    rowIndex++;
                }
            } catch (Exception fillError) {
                AddIn.Error(fillError, "Not possible to fill RowData object");
            }
            // Column output needs a defined column axis and a normal query result.
            if (useColumns && (cellset != null) && !emptyRows) {
                for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++) {
                    // Unlike rows there is no empty-alias check; a missing attribute falls back to
                    // the member name.
                    if (cellset.Axes[0].Tuples[0].Members[columnIndex].Attributes.ContainsKey(columnAliases[columnIndex])) {
                        columns[columnIndex].Value = cellset.Axes[0].Tuples[0].Members[columnIndex].Attributes[columnAliases[columnIndex]];
                    } else {
                        columns[columnIndex].Value = cellset.Axes[0].Tuples[0].Members[columnIndex].Name;
                    }
                }
                // Makes room for the extra column tuples. For a title at C5 with 4 tuples and
                // startRow 10, cells D5:F10 are inserted and shift existing content right.
                if (cellset.Axes[0].Cardinality > 1) {
                    var insertStart = sheet.Cells[titleCell.Row, (titleCell.Column + 1)];
                    var insertEnd = sheet.Cells[startRow, (titleCell.Column + cellset.Axes[0].Tuples.Length - 1)];
                    var range = sheet.Range[insertStart, insertEnd];
                    range.Insert(XlInsertShiftDirection.xlShiftToRight);
                    if (cellset.Axes[0].Tuples.Length > 1) {                        
                        var headerStart = sheet.Cells[titleCell.Row, (titleCell.Column + 1)];
                        var headerEnd = sheet.Cells[(titleCell.Row + columns.Count - 1), (titleCell.Column + cellset.Axes[0].Tuples.Length - 1)];
                        range = sheet.Range[headerStart, headerEnd];
                        // Header labels for all inserted columns are written into the rows from
                        // the title row down, one row per column definition.
                        range.Value2 = cellset.Axes[0].BuildElementsMatrix(columnAliases, true);
                        var sourceStart = sheet.Cells[startRow, titleCell.Column];
                        var sourceEnd = sheet.Cells[startRow, titleCell.Column];
                        var sourceRange = sheet.Range[sourceStart, sourceEnd];
                        range = sheet.Range[sheet.Cells[startRow, (titleCell.Column + 1)], sheet.Cells[startRow, (titleCell.Column + cellset.Axes[0].Tuples.Length - 1)]];
                        // The data cell under the title column is copied with all its content and
                        // formatting into the new columns of the first result row.
                        sourceRange.Copy();
                        range.Select();
                        range.PasteSpecial(XlPasteType.xlPasteAll, XlPasteSpecialOperation.xlPasteSpecialOperationNone);
                    }
                }
                try {
                    // A failure here is logged so that formatting and naming still run.
                    cellset.Axes[0].UpdateDrillableCellsOnColumns(sheet.Name, titleCell.Row, titleCell.Column, reportName, columnDrill);
                } catch (Exception drillError) {
                    AddIn.Error(drillError, string.Format("Not possible to update drillable AttributeCells on columns for report {0}", reportName));
                }
                try {
                    var formatStart = sheet.Cells[titleCell.Row, titleCell.Column];
                    var formatEnd = sheet.Cells[(titleCell.Row + columns.Count - 1), (titleCell.Column + cellset.Axes[0].Tuples.Length - 1)];
                    var formatRange = sheet.Range[formatStart, formatEnd];
                    // Number formats for the header block come from the column drill flags, one
                    // format per header cell.
                    formatRange.NumberFormat = cellset.Axes[0].BuildExpandedMatrix(columnDrill, true);
                } catch (Exception formatError) {
                    AddIn.Error(formatError, string.Format("Not possible to update expanded/indent ColumnElements for report {0}", reportName));
                }
                var nameStart = sheet.Cells[titleCell.Row, titleCell.Column];
                var nameEnd = sheet.Cells[startRow, (titleCell.Column + cellset.Axes[0].Tuples.Length - 1)];
                var attributeRange = sheet.Range[nameStart, nameEnd];
                // The name covers the header rows down to the first result row, across every
                // column tuple.
                sheet.Names.Add(string.Format("rx_attr_{0}", reportName), attributeRange);
            }
            // Rows are inserted only when more than one row tuple came back.
            if ((cellset != null) && (cellset.Axes.Length > 0) && (cellset.Axes[1].Cardinality > 1)) {
                watch.Restart();
                AddIn.Debug("Row count is {0}", cellset.Axes[1].Cardinality);
                // For startRow 10 and 5 row tuples this inserts rows "11:14", four rows below the
                // first result row.
                var rowsAddress = string.Format("{0}:{1}", startRow + 1, startRow + cellset.Axes[1].Tuples.Length - 1);
                sheet.Rows[rowsAddress].Insert(XlInsertShiftDirection.xlShiftDown);
                var accountStart = sheet.Cells[startRow + 1, firstRowColumn];
                var accountEnd = sheet.Cells[startRow + cellset.Axes[1].Tuples.Length - 1, lastRowColumn];
                var accountRange = sheet.Range[accountStart, accountEnd];
                AddIn.Debug("Set range values to account axis");
                // The first tuple is already shown through the row items, so the element matrix is
                // written into the inserted rows only, across the row columns.
                accountRange.Value2 = cellset.Axes[1].BuildElementsMatrix(rowAliases, false);
                AddIn.Debug("Create active form member");
                // Passes the sheet addresses of all items, in Index order, together with the row
                // aliases.
                cellset.Axes[1].CreateActiveFormMembers(items.Select(n => n.Cell.Address).ToArray(), rowAliases);
                try {
                    if (cellset.Axes[1].Cardinality > 1) {
                        AddIn.Debug("First process header of dynamic columns");
                        // The first result row, from just right of the row columns to the used
                        // range's column count, is copied into every inserted row. This carries
                        // its formulas and formatting down.
                        var copyStart = sheet.Cells[startRow, lastRowColumn + 1];
                        var copyEnd = sheet.Cells[startRow, sheet.UsedRange.Columns.Count];
                        Microsoft.Office.Interop.Excel.Range copyRange = sheet.Range[copyStart, copyEnd];
                        copyRange.Copy();
                        var pasteStart = sheet.Cells[startRow + 1, lastRowColumn + 1];
                        var pasteEnd = sheet.Cells[startRow + cellset.Axes[1].Cardinality - 1, sheet.UsedRange.Columns.Count];
                        var pasteRange = sheet.Range[pasteStart, pasteEnd];
                        pasteRange.Select();
                        pasteRange.PasteSpecial(XlPasteType.xlPasteAll, XlPasteSpecialOperation.xlPasteSpecialOperationNone);
                        // Any cells left of the row columns are copied down the same way; this
                        // step is skipped when rows start in column A.
                        if (firstRowColumn > 1) {
                            AddIn.Debug("Copy data between first column and account column");
                            var leadStart = sheet.Cells[startRow, 1];
                            var leadEnd = sheet.Cells[startRow, firstRowColumn - 1];
                            copyRange = sheet.Range[leadStart, leadEnd];
                            copyRange.Copy();
                            var leadPasteStart = sheet.Cells[startRow + 1, 1];
                            var leadPasteEnd = sheet.Cells[startRow + cellset.Axes[1].Cardinality - 1, firstRowColumn - 1];
                            var leadPasteRange = sheet.Range[leadPasteStart, leadPasteEnd];
                            leadPasteRange.Select();
                            leadPasteRange.PasteSpecial(XlPasteType.xlPasteAll, XlPasteSpecialOperation.xlPasteSpecialOperationNone);
                        }
                    }
                } catch (Exception copyError) {
                    // Copy failures are logged and do not stop naming or result recording.
                    AddIn.Error(copyError, string.Format("Error while process formatting before row axis for report {0}", reportName));
                }
                watch.Stop();
                AddIn.Info("Report total matrix update was {0}", watch.ElapsedMilliseconds);
            }
            var reportStart = sheet.Cells[startRow, 1];
            // The name spans whole sheet rows from startRow through the last result row; a single
            // row tuple gives just startRow.
            var reportEnd = sheet.Cells[(startRow + cellset.Axes[1].Cardinality - 1), sheet.UsedRange.Columns.Count];
            var reportRange = sheet.Range[reportStart, reportEnd];
            sheet.Names.Add(string.Format("rx_account_{0}", reportName), reportRange.EntireRow);
            try {
                AddIn.Debug("Update account drillable cells");
                // Row drill flags are applied from startRow and the first row column; a failure is
                // logged.
                cellset.Axes[1].UpdateDrillableCellsOnRows(sheet.Name, startRow, firstRowColumn, reportName, rowDrill);
            } catch (Exception rowDrillError) {
                AddIn.Error(rowDrillError, string.Format("Not possible to update drillable AttributeCells on rows for report {0}", reportName));
            }
            AddIn.Debug("Populate reportobject with account index values");
            // Column receives startRow, and AccountElements receives the number of row items.
            var reportResult = new ReportResult
            {
                Column = startRow,
                Report = view,
                UseColumns = useColumns,
                Left = titleCell == null
                            ? 0 //workaround for possible premature null report references before wizard or other asynch long process is done on init
                            : titleCell.Column, //workaround for possible premature null report references before wizard or other asynch long process is done on init
                Top = titleCell == null
                            ? 0 //workaround for possible premature null report references before wizard or other asynch long process is done on init
                            : titleCell.Row, //workaround for possible premature null report references before wizard or other asynch long process is done on init
                Indent = rowIndent,
                ResultSet = cellset,
                ReportName = reportName,
                AccountElements = rowCount,
                AccountColumn = firstRowColumn,
                HeaderElements = columns.Count,
                DefaultAccountIndex = rowColumns,
                AccountRowColumn = lastRowColumn,
                Drill = rowDrill,
            };
            AddIn.Debug("Add reportobject to dictionary resulse");
            // Results accumulate in the shared list; this render never removes an earlier entry.
            reportResults.Add(reportResult);
        }
    }
}
