/*
 * Adds or removes one member on the active planning form's column or row axis, on the tool
 * caller's request. Register exposes four confirmed tools: insert and delete, each with the subset
 * flag off or on. Every call first snapshots both axes of the active form and resolves the element
 * against each usable axis through AfColumnHelper. It then picks one axis and passes that axis's
 * snapshot and target to the matching insert or delete routine. That routine edits the active
 * sheet through RunOnActiveSheet, and any exception comes back as a failed ToolResult rather than
 * being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;
using Newtonsoft.Json.Linq;
using Pelbedex.TM1.AI.Tools;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    using Excel = Microsoft.Office.Interop.Excel;
    /// <summary>
    /// AI slice tools that insert or delete a member on the active form's
    /// column or row axis. The tools are registered as requiring confirmation
    /// before the executor runs them.
    /// </summary>
    public static class AfAxisEditor
    {
        /// <summary>
        /// Largest column number of an Excel worksheet; insert and copy columns outside
        /// 1..MaxColumns are rejected before the sheet is touched.
        /// </summary>
        private const int MaxColumns = 16384;
        /// <summary>
        /// Largest row number of an Excel worksheet, used the same way for row inserts.
        /// </summary>
        private const int MaxRows = 1048576;

        // --------------------------------------------------------------------
        // Registration
        // --------------------------------------------------------------------
        public static void Register(Pelbedex.TM1.AI.Tools.Slice.SliceToolExecutor exec)
        {
            // The four registrations differ only in name, description, label and the isSubset flag
            // passed through. Each one calls BuildAxisParams, so every tool gets its own parsed
            // copy of the parameter schema.
            exec.RegisterTool(new ToolDefinition
            {
                Name = GLOBAL.toolInsertName,
                Description = GLOBAL.resAfInsertDesc,
                Parameters = BuildAxisParams(),
                RequiresConfirmation = true,
                Category = GLOBAL.catSlice,
                HumanLabel = GLOBAL.catSliceStructure,
            }, call => ExecuteInsert(call.Arguments, isSubset: false));

            exec.RegisterTool(new ToolDefinition
            {
                Name = GLOBAL.toolInsertSubsetName,
                Description = GLOBAL.resAfInsertDesc,
                Parameters = BuildAxisParams(),
                RequiresConfirmation = true,
                Category = GLOBAL.catSlice,
                HumanLabel = GLOBAL.catSliceStructure,
            }, call => ExecuteInsert(call.Arguments, isSubset: true));

            // Delete tools use the same element schema as the insert tools but carry a separate
            // description and human label.
            exec.RegisterTool(new ToolDefinition
            {
                Name = GLOBAL.toolDeleteName,
                Description = GLOBAL.resAfDeleteDesc,
                Parameters = BuildAxisParams(),
                RequiresConfirmation = true,
                Category = GLOBAL.catSlice,
                HumanLabel = GLOBAL.catSliceStructureDelete,
            }, call => ExecuteDelete(call.Arguments, isSubset: false));

            exec.RegisterTool(new ToolDefinition
            {
                Name = GLOBAL.toolDeleteSubsetName,
                Description = GLOBAL.resAfDeleteDesc,
                Parameters = BuildAxisParams(),
                RequiresConfirmation = true,
                Category = GLOBAL.catSlice,
                HumanLabel = GLOBAL.catSliceStructureDelete,
            }, call => ExecuteDelete(call.Arguments, isSubset: true));
        }

        // --------------------------------------------------------------------
        // Parameter schema
        // --------------------------------------------------------------------
        private static JObject BuildAxisParams()
        {
            // Parses the schema text again on every call, so a caller that changes one tool's
            // Parameters does not affect the others.
            return JObject.Parse(GLOBAL.aiAxisParamSchema);
        }

        // --------------------------------------------------------------------
        // Snapshot + resolve.
        //
        // Both axes are snapshotted under AfColumnHelper.OnMacro, then the
        // requested element is resolved against each usable axis.
        // --------------------------------------------------------------------
        private sealed class AxisSnapshotPair
        {
            /// <summary>
            /// Either snapshot may be null or not Ok; ResolveTargetFromArgsAsync checks both before
            /// use.
            /// </summary>
            public AfColumnHelper.ColumnAxisSnapshot ColumnAxis;
            public AfColumnHelper.RowAxisSnapshot RowAxis;
        }

        private sealed class AxisResolveOutcome
        {
            /// <summary>
            /// True when the row axis was chosen; Target then comes from the row resolution,
            /// otherwise from the column resolution.
            /// </summary>
            public bool UseRowTarget;
            public AfColumnHelper.ColumnAxisSnapshot ColumnSnapshot;
            public AfColumnHelper.RowAxisSnapshot RowSnapshot;
            public AfColumnHelper.AxisTarget Target;
            /// <summary>
            /// When non-null, resolution stopped early and this result goes back to the caller
            /// unchanged, whether it is a failure or an ambiguity prompt.
            /// </summary>
            public ToolResult Result;
        }

        private static async System.Threading.Tasks.Task<AxisSnapshotPair> SnapshotBothAxesAsync()
        {
            // The selection context is prepared before the active form is read, and both axes are
            // read from that same form in one OnMacro call, so the two snapshots describe the same
            // sheet state.
            return await AfColumnHelper.OnMacro(() =>
            {
                AddIn.PrepareSelectionContext();
                var form = AddIn.GetActiveForm();
                return new AxisSnapshotPair
                {
                    ColumnAxis = AfColumnHelper.SnapshotColumnAxis(form),
                    RowAxis    = AfColumnHelper.SnapshotRowAxis(form)
                };
            });
        }

        /// <summary>
        /// Returns an outcome whose Result is set on any early exit: snapshot exception, no usable
        /// axis, unknown instance, ambiguity, or element not found. Otherwise Result stays null and
        /// UseRowTarget plus Target say which axis to edit.
        /// </summary>
        private static async System.Threading.Tasks.Task<AxisResolveOutcome> ResolveTargetFromArgsAsync(string element, bool isSubset, string entryPoint)
        {
            var outcome = new AxisResolveOutcome();

            AxisSnapshotPair resolution;
            try
            {
                // Any exception while snapshotting, including one from reading the active form,
                // becomes a failure carrying the exception message.
                resolution = await SnapshotBothAxesAsync();
            }
            catch (Exception ex)
            {
                outcome.Result = ToolResult.Fail(GLOBAL.resErrPrefix + ex.Message);
                return outcome;
            }

            var col = resolution.ColumnAxis;
            var row = resolution.RowAxis;
            outcome.ColumnSnapshot = col;
            outcome.RowSnapshot = row;

            // An axis counts only if its snapshot exists, reports Ok and names a dimension; an
            // unusable axis is never resolved against.
            bool colUsable = col != null && col.Ok && !string.IsNullOrEmpty(col.Dimension);
            bool rowUsable = row != null && row.Ok && !string.IsNullOrEmpty(row.Dimension);

            if (!colUsable && !rowUsable)
            {
                // The column snapshot's error takes priority over the row's, and a generic message
                // is used only when neither snapshot carries one.
                outcome.Result = ToolResult.Fail(col != null && col.Error != null ? col.Error
                                                 : (row != null && row.Error != null ? row.Error : GLOBAL.resErrUnableDetermineTargetContext));
                return outcome;
            }

            // Anchored instance wins when both axes resolved.
            string anchorInstance = colUsable ? col.Instance : row.Instance;
            // The column axis's instance is used when that axis is usable, and the same anchor
            // then serves both resolutions. Any exception from the instance lookup is reported as
            // the instance not being open.
            Pelbedex.TM1.API.Instance anchor;
            try { anchor = Pelbedex.TM1.API.Instances.Current[anchorInstance]; }
            catch
            {
                outcome.Result = ToolResult.Fail(GLOBAL.resErrInstanceNotOpenPrefix + anchorInstance + GLOBAL.resErrInstanceNotOpenSuffix);
                return outcome;
            }

            AfColumnHelper.AxisResolveResult colTarget = null;
            AfColumnHelper.AxisResolveResult rowTarget = null;

            if (colUsable)
            {
                // Each axis is resolved against the member names currently on it, so the returned
                // target carries an order map and the order the element would take among them.
                colTarget = await AfColumnHelper.ResolveAxisTargetAsync(
                    anchor,
                    col.Dimension,
                    col.Hierarchy,
                    col.Columns.Select(c => c.Member).ToList(),
                    element,
                    entryPoint);
            }

            if (rowUsable)
            {
                rowTarget = await AfColumnHelper.ResolveAxisTargetAsync(
                    anchor,
                    row.Dimension,
                    row.Hierarchy,
                    row.Rows.Select(r => r.Member).ToList(),
                    element,
                    entryPoint);
            }

            // An axis fits only when its resolution produced a concrete target; an ambiguous
            // result leaves Target null.
            bool colFits = colTarget != null && colTarget.Target != null;
            bool rowFits = rowTarget != null && rowTarget.Target != null;

            if (!colFits && !rowFits)
            {
                // Propagate first ambiguous prompt.
                if (colTarget != null && colTarget.Ambiguous != null)
                {
                    // The ambiguity prompt is returned as a successful result serialized as
                    // compact JSON, so the caller sees the question rather than an error. The
                    // column axis's prompt wins when both axes are ambiguous.
                    outcome.Result = ToolResult.Ok(((Newtonsoft.Json.Linq.JToken)colTarget.Ambiguous).ToString(Newtonsoft.Json.Formatting.None));
                    return outcome;
                }
                if (rowTarget != null && rowTarget.Ambiguous != null)
                {
                    outcome.Result = ToolResult.Ok(((Newtonsoft.Json.Linq.JToken)rowTarget.Ambiguous).ToString(Newtonsoft.Json.Formatting.None));
                    return outcome;
                }

                // Neither axis dimension holds the target element
                var probed = new List<string>();
                // The failure lists only the dimensions that were actually searched.
                if (colUsable) probed.Add(GLOBAL.resAfProbedColDimPrefix + col.Dimension + GLOBAL.resAfProbedSuffix);
                if (rowUsable) probed.Add(GLOBAL.resAfProbedRowDimPrefix + row.Dimension + GLOBAL.resAfProbedSuffix);
                outcome.Result = ToolResult.Fail(GLOBAL.resAfNotFoundPrefix + element
                    + GLOBAL.resAfNotFoundInfix
                    + string.Join(GLOBAL.resAfProbedJoin, probed) + GLOBAL.resAfProbedEnd);
                return outcome;
            }

            bool isRow;
            if (colFits && !rowFits) isRow = false;
            else if (rowFits && !colFits) isRow = true;
            else
            {
                // Both fit. When exactly one axis already holds a member at the
                // target order, an insert picks the other axis and a delete picks
                // that axis; otherwise the flag decides.
                bool namedColLooksLike = HasTargetOrder(col.Columns.Select(c => c.Member), colTarget.Target);
                bool namedRowLooksLike = HasTargetOrder(row.Rows.Select(r => r.Member), rowTarget.Target);
                // Worked case: if a column member already sits at the target order and no row
                // member does, namedColLooksLike is true and namedRowLooksLike false, so isRow
                // becomes true for an insert and false for a delete. If both or neither match, the subset flag decides, with true
                // meaning the row axis.
                if (namedColLooksLike == namedRowLooksLike)
                {
                    isRow = isSubset;
                }
                else
                {
                    bool isDelete = entryPoint == GLOBAL.toolDeleteName || entryPoint == GLOBAL.toolDeleteSubsetName;
                    isRow = isDelete ? namedRowLooksLike : namedColLooksLike;
                }
            }

            outcome.UseRowTarget = isRow;
            // rowTarget or colTarget is non-null here because the chosen axis passed its fit
            // check.
            outcome.Target = isRow ? rowTarget.Target : colTarget.Target;
            return outcome;
        }

        /// <summary>
        /// Reports whether any member on the axis maps, in the target's order map, to the order the
        /// element resolved to. Members missing from the map are skipped, and null members are
        /// looked up under GLOBAL.resEmpty.
        /// </summary>
        private static bool HasTargetOrder(IEnumerable<string> members, AfColumnHelper.AxisTarget target)
        {
            foreach (string member in members)
            {
                int order;
                if (target.OrderOf.TryGetValue(member ?? GLOBAL.resEmpty, out order) && order == target.NewOrder)
                    return true;
            }
            return false;
        }

        private static async System.Threading.Tasks.Task<ToolResult> ExecuteInsert(
            Newtonsoft.Json.Linq.JObject a,
            bool isSubset)
        {
            // A missing, empty or whitespace-only element stops the call before any sheet access.
            string toAdd = (string)a[GLOBAL.tomlToolSchemaElementKey];
            if (string.IsNullOrWhiteSpace(toAdd))
                return ToolResult.Fail(GLOBAL.resErrMissingElementWizard);

            // The tool name is passed on as the entry point, so resolution can tell which tool
            // asked.
            string entryPoint = isSubset ? GLOBAL.toolInsertSubsetName : GLOBAL.toolInsertName;
            AxisResolveOutcome resolved = await ResolveTargetFromArgsAsync(toAdd, isSubset, entryPoint);
            // A non-null Result covers both failures and ambiguity prompts; either way no edit
            // happens.
            if (resolved.Result != null) return resolved.Result;

            if (resolved.UseRowTarget)
            {
                return await InsertRowAsync(resolved.RowSnapshot, resolved.Target);
            }
            return await InsertColumnAsync(resolved.ColumnSnapshot, resolved.Target);
        }

        private static async System.Threading.Tasks.Task<ToolResult> ExecuteDelete(
            Newtonsoft.Json.Linq.JObject a,
            bool isSubset)
        {
            string toRemove = (string)a[GLOBAL.tomlToolSchemaElementKey];
            if (string.IsNullOrWhiteSpace(toRemove))
                return ToolResult.Fail(GLOBAL.resErrMissingElementWizard);

            // Mirrors ExecuteInsert, but routes to the delete routines with the delete tool names
            // as the entry point.
            string entryPoint = isSubset ? GLOBAL.toolDeleteSubsetName : GLOBAL.toolDeleteName;
            AxisResolveOutcome resolved = await ResolveTargetFromArgsAsync(toRemove, isSubset, entryPoint);
            if (resolved.Result != null) return resolved.Result;

            if (resolved.UseRowTarget)
            {
                return await DeleteRowAsync(resolved.RowSnapshot, resolved.Target);
            }
            return await DeleteColumnAsync(resolved.ColumnSnapshot, resolved.Target);
        }

        // --------------------------------------------------------------------
        // Entry points for callers outside the AI tool loop.
        // --------------------------------------------------------------------
        internal static System.Threading.Tasks.Task<ToolResult> InvokeColumnAxisTool(string element, bool isSubset)
            => ExecuteInsert(new JObject { [GLOBAL.tomlToolSchemaElementKey] = element }, isSubset);

        /// <summary>
        /// Both helpers wrap a bare element in the same argument shape the tools receive. The
        /// column helper runs the insert path and the row helper runs the delete path; axis choice
        /// still comes from resolution.
        /// </summary>
        internal static System.Threading.Tasks.Task<ToolResult> InvokeRowAxisTool(string element, bool isSubset)
            => ExecuteDelete(new JObject { [GLOBAL.tomlToolSchemaElementKey] = element }, isSubset);

        // --------------------------------------------------------------------
        // INSERT COLUMN — inserts a column before the first member ordered
        // after the target (or after the last member), copies the neighbour
        // column into it and writes the label into the header cell.
        // --------------------------------------------------------------------
        private static async System.Threading.Tasks.Task<ToolResult> InsertColumnAsync(AfColumnHelper.ColumnAxisSnapshot col, AfColumnHelper.AxisTarget target)
        {
            // The target's values are copied into locals before the sheet closure below captures
            // them.
            Dictionary<string, int> orderOf = target.OrderOf;
            string element = target.Element;
            string label = target.DisplayLabel;
            int newOrder = target.NewOrder;

            // A member already at the target order means the element, or an equivalent one, is
            // present, so the insert is refused and the failure names its column letter and
            // member.
            AfColumnHelper.ColumnEntry existing = col.Columns.FirstOrDefault(c =>
            {
                int order;
                return orderOf.TryGetValue(c.Member ?? GLOBAL.resEmpty, out order) && order == newOrder;
            });
            if (existing != null)
            {
                return ToolResult.Fail(GLOBAL.resAfExistsPrefix + label + GLOBAL.resAfExistsAtColumn + ColumnLetter(existing.Col)
                    + GLOBAL.resAfExistsMember + existing.Member + GLOBAL.resAfExistsSuffix);
            }

            // Scans in sheet-column order for the first member ordered after the target. Worked
            // case: members in columns 3, 4, 5 with orders 1, 3, 5 and newOrder 4 give nextColumn
            // 5.
            int nextColumn = -1;
            foreach (AfColumnHelper.ColumnEntry entry in col.Columns.OrderBy(c => c.Col))
            {
                int order;
                if (orderOf.TryGetValue(entry.Member ?? GLOBAL.resEmpty, out order) && order > newOrder)
                {
                    nextColumn = entry.Col;
                    break;
                }
            }

            // Append applies when no member orders after the target, including when every member
            // is missing from the order map.
            bool appendAtEnd = nextColumn < 0;
            // Rightmost column holding a named member. With no named members it falls back to
            // DataFirstCol, so the append lands just right of the first data column.
            int lastMemberColumn = col.Columns.Where(c => !string.IsNullOrEmpty(c.Member)).Select(c => c.Col).DefaultIfEmpty(col.DataFirstCol).Max();
            // Worked case, appending after members in columns 3 to 5: insertColumn 6 and
            // copyColumn 5. In the earlier mid-axis case, insertColumn 5 and copyColumn 6, which
            // after the shift holds the member that used to be in column 5.
            int insertColumn = appendAtEnd ? lastMemberColumn + 1 : nextColumn;
            int copyColumn = appendAtEnd ? lastMemberColumn : insertColumn + 1;
            int headerRow = col.MonthHeaderRow;
            // Last data row of the form; for example, DataFirstRow 10 with DataRowCount 20 gives
            // 29.
            int dataLastRow = col.DataFirstRow + col.DataRowCount - 1;

            // Debug logging is best effort, and an exception from it never stops the insert.
            try { AddIn.Debug(GLOBAL.resAfInsertColumnDebug, col.Dimension, element, newOrder, appendAtEnd, lastMemberColumn, insertColumn, copyColumn, headerRow, col.Columns.Count, col.DataLastCol); }
            catch { }

            // Checked before any sheet access, so an out-of-grid position produces a failure
            // instead of an Excel exception.
            if (headerRow < 1 || insertColumn < 1 || insertColumn > MaxColumns || copyColumn < 1 || copyColumn > MaxColumns)
            {
                return ToolResult.Fail(GLOBAL.resAfBadColumnPrefix + insertColumn.ToString() + GLOBAL.resAfBadColumnInfix + headerRow.ToString() + GLOBAL.resAfBadSuffix);
            }

            try
            {
                return await AfColumnHelper.OnMacro(() => RunOnActiveSheet((app, sheet) =>
                {
                    // Only mid-axis inserts shift cells right, and only from the header row to the
                    // last data row; cells outside those rows stay in place. When appending, the
                    // column after the last member is overwritten without shifting.
                    if (!appendAtEnd)
                    {
                        ((Excel.Range)sheet.Range[sheet.Cells[headerRow, insertColumn], sheet.Cells[dataLastRow, insertColumn]])
                            .Insert(Excel.XlInsertShiftDirection.xlShiftToRight, Type.Missing);
                    }

                    // Dynamic dispatch lets Copy be called with the destination range as a plain
                    // object.
                    dynamic source = sheet.Range[sheet.Cells[headerRow, copyColumn], sheet.Cells[dataLastRow, copyColumn]];
                    object destination = sheet.Range[sheet.Cells[headerRow, insertColumn], sheet.Cells[dataLastRow, insertColumn]];
                    // The neighbour column's content and formatting come across first. The label
                    // is written afterwards so it replaces the copied header value.
                    source.Copy(destination);
                    ((Excel.Range)sheet.Cells[headerRow, insertColumn]).Value2 = label;
                    // The method named by GLOBAL.xlPostCopyMethod is called on the destination by
                    // reflection; any failure there is ignored, and the insert still reports
                    // success.
                    try { InvokeMethodByName(destination, GLOBAL.xlPostCopyMethod); }
                    catch { }

                    // The message says appended or inserted and gives the label, element,
                    // dimension and resulting column letter.
                    return ToolResult.Ok(string.Concat(new string[]
                    {
                        appendAtEnd ? GLOBAL.resAfAppended : GLOBAL.resAfInserted,
                        GLOBAL.resAfResultLabelPrefix, label,
                        GLOBAL.resAfResultElementInfix, element,
                        GLOBAL.resAfResultDimensionInfix, col.Dimension,
                        GLOBAL.resAfResultColumnInfix, ColumnLetter(insertColumn),
                        GLOBAL.resAfResultEnd
                    }));
                }));
            }
            catch (Exception ex)
            {
                return FailFromException(ex);
            }
        }

        // --------------------------------------------------------------------
        // DELETE COLUMN — removes the member's column cells from the header
        // row to the last data row, shifting cells to the left.
        // --------------------------------------------------------------------
        private static async System.Threading.Tasks.Task<ToolResult> DeleteColumnAsync(AfColumnHelper.ColumnAxisSnapshot col, AfColumnHelper.AxisTarget target)
        {
            // The member to delete is found the same way insert looks for a clash: by its order
            // matching the target's NewOrder.
            AfColumnHelper.ColumnEntry existing = col.Columns.FirstOrDefault(c =>
            {
                int order;
                return target.OrderOf.TryGetValue(c.Member ?? GLOBAL.resEmpty, out order) && order == target.NewOrder;
            });
            // If no member is at that order, the delete fails and the sheet is not touched.
            if (existing == null)
            {
                return ToolResult.Fail(GLOBAL.resAfNotOnAxisPrefix + target.DisplayLabel + GLOBAL.resAfNotOnColumnAxisSuffix);
            }

            // Values are captured before the sheet work, so the result message describes the
            // member as it was before the shift.
            int deleteColumn = existing.Col;
            string member = existing.Member;
            string element = target.Element;
            string dimension = col.Dimension;
            int headerRow = col.MonthHeaderRow;
            int dataLastRow = col.DataFirstRow + col.DataRowCount - 1;

            try
            {
                // Only the header-to-last-data-row span of the column is removed, and cells to its
                // right move left.
                return await AfColumnHelper.OnMacro(() => RunOnActiveSheet((app, sheet) =>
                {
                    ((Excel.Range)sheet.Range[sheet.Cells[headerRow, deleteColumn], sheet.Cells[dataLastRow, deleteColumn]])
                        .Delete(Excel.XlDeleteShiftDirection.xlShiftToLeft);

                    return ToolResult.Ok(string.Concat(new string[]
                    {
                        GLOBAL.resAfDeleted, member,
                        GLOBAL.resAfResultElementInfix, element,
                        GLOBAL.resAfResultDimensionInfix, dimension,
                        GLOBAL.resAfDeletedColumnInfix, ColumnLetter(deleteColumn),
                        GLOBAL.resAfDeletedColumnEnd
                    }));
                }));
            }
            catch (Exception ex)
            {
                return FailFromException(ex);
            }
        }

        // --------------------------------------------------------------------
        // INSERT ROW — inserts a row before the first member ordered after the
        // target (or after the last member), copies the neighbour row into it
        // and writes the label into the row's header column.
        // --------------------------------------------------------------------
        private static async System.Threading.Tasks.Task<ToolResult> InsertRowAsync(AfColumnHelper.RowAxisSnapshot row, AfColumnHelper.AxisTarget target)
        {
            // Follows the same plan as InsertColumnAsync, but works in rows, uses the row
            // snapshot's header column for the label, and spans columns 1 through lastColumn.
            Dictionary<string, int> orderOf = target.OrderOf;
            string element = target.Element;
            string label = target.DisplayLabel;
            int newOrder = target.NewOrder;

            // An existing member at the target order refuses the insert, and the failure reports
            // its row number.
            AfColumnHelper.RowEntry existing = row.Rows.FirstOrDefault(r =>
            {
                int order;
                return orderOf.TryGetValue(r.Member ?? GLOBAL.resEmpty, out order) && order == newOrder;
            });
            if (existing != null)
            {
                return ToolResult.Fail(GLOBAL.resAfExistsPrefix + label + GLOBAL.resAfExistsAtRow + existing.Row.ToString()
                    + GLOBAL.resAfExistsMember + existing.Member + GLOBAL.resAfExistsSuffix);
            }

            // Worked case: members in rows 8, 9, 10 with orders 1, 2, 4 and newOrder 3 give
            // nextRow 10.
            int nextRow = -1;
            foreach (AfColumnHelper.RowEntry entry in row.Rows.OrderBy(r => r.Row))
            {
                int order;
                if (orderOf.TryGetValue(entry.Member ?? GLOBAL.resEmpty, out order) && order > newOrder)
                {
                    nextRow = entry.Row;
                    break;
                }
            }

            bool appendAtEnd = nextRow < 0;
            // Bottom row holding a named member; with none it falls back to DataFirstRow.
            int lastMemberRow = row.Rows.Where(r => !string.IsNullOrEmpty(r.Member)).Select(r => r.Row).DefaultIfEmpty(row.DataFirstRow).Max();
            int labelColumn = row.HeaderCol;
            // The edited span always reaches at least DataFirstCol, even if DataLastCol is
            // smaller.
            int lastColumn = Math.Max(row.DataLastCol, row.DataFirstCol);
            string dimension = row.Dimension;
            // Worked case: nextRow 10 gives insertRow 10 and sourceRow 11, the shifted former row
            // 10. When appending after row 10, insertRow is 11 and sourceRow 10.
            int insertRow = appendAtEnd ? lastMemberRow + 1 : nextRow;
            int sourceRow = appendAtEnd ? lastMemberRow : nextRow + 1;

            try { AddIn.Debug(GLOBAL.resAfInsertRowDebug, dimension, element, newOrder, appendAtEnd, lastMemberRow, insertRow, sourceRow, labelColumn, row.Rows.Count); }
            catch { }

            // The label column and both rows must lie inside the Excel grid before anything is
            // edited.
            if (labelColumn < 1 || insertRow < 1 || insertRow > MaxRows || sourceRow < 1 || sourceRow > MaxRows)
            {
                return ToolResult.Fail(GLOBAL.resAfBadRowPrefix + insertRow.ToString() + GLOBAL.resAfBadRowInfix + labelColumn.ToString() + GLOBAL.resAfBadSuffix);
            }

            try
            {
                return await AfColumnHelper.OnMacro(() => RunOnActiveSheet((app, sheet) =>
                {
                    ((Excel.Range)sheet.Range[sheet.Cells[insertRow, 1], sheet.Cells[insertRow, lastColumn]])
                        .Insert(Excel.XlInsertShiftDirection.xlShiftDown, Type.Missing);

                    // Unlike the column insert, the row insert always shifts cells down first,
                    // even when appending, so whatever sat below the last member is pushed down
                    // rather than overwritten.
                    dynamic source = sheet.Range[sheet.Cells[sourceRow, 1], sheet.Cells[sourceRow, lastColumn]];
                    object destination = sheet.Range[sheet.Cells[insertRow, 1], sheet.Cells[insertRow, lastColumn]];
                    // The label is written after the copy, so it replaces the copied header value
                    // in labelColumn.
                    source.Copy(destination);
                    ((Excel.Range)sheet.Cells[insertRow, labelColumn]).Value2 = label;
                    try { InvokeMethodByName(destination, GLOBAL.xlPostCopyMethod); }
                    catch { }

                    return ToolResult.Ok(string.Concat(new string[]
                    {
                        GLOBAL.resAfRowInserted, label,
                        GLOBAL.resAfRowResultElementInfix, element,
                        GLOBAL.resAfResultDimensionInfix, dimension,
                        GLOBAL.resAfResultRowInfix, insertRow.ToString(),
                        GLOBAL.resAfRowInsertedEnd
                    }));
                }));
            }
            catch (Exception ex)
            {
                return FailFromException(ex);
            }
        }

        // --------------------------------------------------------------------
        // DELETE ROW — removes the member's row cells from column 1 to the
        // last data column, shifting cells up.
        // --------------------------------------------------------------------
        private static async System.Threading.Tasks.Task<ToolResult> DeleteRowAsync(AfColumnHelper.RowAxisSnapshot row, AfColumnHelper.AxisTarget target)
        {
            // The row to delete is located by order equality, just as in DeleteColumnAsync.
            AfColumnHelper.RowEntry existing = row.Rows.FirstOrDefault(r =>
            {
                int order;
                return target.OrderOf.TryGetValue(r.Member ?? GLOBAL.resEmpty, out order) && order == target.NewOrder;
            });
            if (existing == null)
            {
                return ToolResult.Fail(GLOBAL.resAfNotOnAxisPrefix + target.DisplayLabel + GLOBAL.resAfNotOnRowAxisSuffix);
            }

            int deleteRow = existing.Row;
            string member = existing.Member;
            string element = target.Element;
            string dimension = row.Dimension;
            // The same column span used by InsertRowAsync, so a delete removes exactly the width
            // an insert would add.
            int lastColumn = Math.Max(row.DataLastCol, row.DataFirstCol);

            try
            {
                // Cells from column 1 to lastColumn in that row are removed, and the cells below
                // move up; columns beyond lastColumn are left in place.
                return await AfColumnHelper.OnMacro(() => RunOnActiveSheet((app, sheet) =>
                {
                    ((Excel.Range)sheet.Range[sheet.Cells[deleteRow, 1], sheet.Cells[deleteRow, lastColumn]])
                        .Delete(Excel.XlDeleteShiftDirection.xlShiftUp);

                    return ToolResult.Ok(string.Concat(new string[]
                    {
                        GLOBAL.resAfDeleted, member,
                        GLOBAL.resAfRowResultElementInfix, element,
                        GLOBAL.resAfResultDimensionInfix, dimension,
                        GLOBAL.resAfResultRowInfix, deleteRow.ToString(),
                        GLOBAL.resAfRowDeletedEnd
                    }));
                }));
            }
            catch (Exception ex)
            {
                return FailFromException(ex);
            }
        }

        // --------------------------------------------------------------------
        // Runs the body against the active sheet with events and screen
        // updating switched off, restoring both afterwards.
        // --------------------------------------------------------------------
        private static ToolResult RunOnActiveSheet(Func<Excel.Application, Excel.Worksheet, ToolResult> body)
        {
            // Edits always target whichever worksheet is active in the Excel instance hosting the
            // add-in.
            var app = (Excel.Application)ExcelDnaUtil.Application;
            var sheet = (Excel.Worksheet)app.ActiveSheet;

            // Both flags default to true, so a failed read restores them as enabled.
            bool enableEvents = true;
            bool screenUpdating = true;
            try { enableEvents = app.EnableEvents; } catch { }
            try { screenUpdating = app.ScreenUpdating; } catch { }

            // Events and screen updates are off while the body edits the sheet. Exceptions from
            // the body still run the finally block and then propagate to the caller's catch.
            try
            {
                // Each switch is set separately, so a failure on one does not stop the other or
                // the body.
                try { app.EnableEvents = false; } catch { }
                try { app.ScreenUpdating = false; } catch { }
                return body(app, sheet);
            }
            finally
            {
                // Both settings are restored to the values read before the body ran, so an outer
                // caller that had them off keeps them off.
                try { app.ScreenUpdating = screenUpdating; } catch { }
                try { app.EnableEvents = enableEvents; } catch { }
            }
        }

        /// <summary>
        /// Calls a public instance method with no arguments by its name on the object's runtime
        /// type, and lets any reflection exception propagate.
        /// </summary>
        private static void InvokeMethodByName(object target, string method)
        {
            target.GetType().InvokeMember(method, System.Reflection.BindingFlags.InvokeMethod, null, target, null);
        }

        /// <summary>
        /// Turns any edit exception into a failed ToolResult. Logging comes first and is best
        /// effort.
        /// </summary>
        private static ToolResult FailFromException(Exception ex)
        {
            try { AddIn.Error(ex, GLOBAL.resAfAxisEditFailedLog); }
            catch { }

            // A null message is treated as GLOBAL.resEmpty, so the search below never runs on
            // null.
            string message = ex.Message ?? GLOBAL.resEmpty;
            // A message containing GLOBAL.resAfErrNeedle, ignoring case, is replaced by a fixed
            // message; any other message gets the common error prefix.
            if (message.IndexOf(GLOBAL.resAfErrNeedle, StringComparison.OrdinalIgnoreCase) >= 0)
                return ToolResult.Fail(GLOBAL.resAfErrNeedleMessage);
            return ToolResult.Fail(GLOBAL.resErrPrefix + message);
        }

        /// <summary>
        /// Converts a 1-based column number to its sheet letters in bijective base 26. Zero or a
        /// negative number yields GLOBAL.resEmpty unchanged.
        /// </summary>
        private static string ColumnLetter(int column)
        {
            string letters = GLOBAL.resEmpty;
            // Worked case: 28 gives remainder 1, so 'B', then column becomes 1, which gives
            // remainder 0, so 'A', and the result is "AB".
            for (; column > 0; column = (column - 1) / 26)
            {
                // Subtracting 1 first maps 1..26 to 'A'..'Z' with no zero digit, so 26 yields "Z"
                // rather than "A@".
                int remainder = (column - 1) % 26;
                letters = ((char)('A' + remainder)).ToString() + letters;
            }
            return letters;
        }
    }
}
