/*
 * Registers an assistant tool, gated by confirmation, that pivots the report around the selected
 * cell. The formula driving the cell's row and the one driving its column are each rebuilt under
 * the other function name (Rows or Titles) and written into each other's cell. The handler reads
 * the selection plan on Excel's macro context and checks that it is a single non-error cell. It
 * then optionally checks explicit targets and writes both formulas in one active-sheet write. When
 * both targets are blank, the pivot simply swaps whatever sides the two dimensions occupy.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Addin;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    /// <summary>
    /// AF_ReportPivot / AF_CellsetPivot tool registration.
    /// Reads the pivot formulas around the current cell and swaps the
    /// Rows and Titles sides.
    /// </summary>
    public static class AfPivotTool
    {
        /// <summary>
        /// The parameter schema is parsed from SLICE_LOC.AfPivotParamsJson on every registration,
        /// so malformed schema text throws here rather than when the tool is called.
        /// </summary>
        public static void Register(SliceToolExecutor exec)
        {
            var parameters = JObject.Parse(SLICE_LOC.AfPivotParamsJson);

            // The tool is flagged to require confirmation, and its handler overwrites two formulas
            // in the active sheet.
            exec.RegisterTool(
                new ToolDefinition
                {
                    Name = SLICE_LOC.AfPivotToolName,
                    Description = SLICE_LOC.AfPivotToolDescription,
                    Parameters = parameters,
                    RequiresConfirmation = true,
                    Category = SLICE_LOC.CategoryFormulas,
                    HumanLabel = SLICE_LOC.AfPivotToolHumanLabel,
                },
                RunAsync
            );
        }

        private static async Task<ToolResult> RunAsync(ToolCall call)
        {
            // Unwraps the call so that the overload working on arguments receives only the JSON
            // arguments.
            return await RunAsync(call.Arguments);
        }

        private static async Task<ToolResult> RunAsync(JObject args)
        {
            if (args == null)
            {
                return ToolResult.Fail(SLICE_LOC.Pivot_InvalidArguments);
            }

            string targetRows = (string)args["TargetRows"];
            string targetTitles = (string)args["TargetTitles"];
            // Direction is inferred only when both targets are blank. If exactly one target is
            // blank, the call is rejected later with Pivot_TargetsIncomplete, after the selection
            // has been read.
            bool inferDirection = string.IsNullOrWhiteSpace(targetRows) && string.IsNullOrWhiteSpace(targetTitles);

            ExcelBridge.SelectionInfo plan;
            try
            {
                // The selection is read inside AfColumnHelper.OnMacro, and the selection context
                // is prepared before the active form's selection info is taken. Any exception
                // raised there becomes a planning failure that carries the exception message.
                plan = await AfColumnHelper.OnMacro(() =>
                {
                    AddIn.PrepareSelectionContext();
                    return ExcelBridge.GetSelectionInfo(AddIn.GetActiveForm());
                });
            }
            catch (Exception ex)
            {
                return ToolResult.Fail(SLICE_LOC.Pivot_PlanningFailed + ex.Message);
            }

            // A null plan falls back to the generic no-valid-cell message, while an unsuccessful
            // plan reports its own message.
            if (plan == null || !plan.success)
            {
                return ToolResult.Fail(plan?.message ?? SLICE_LOC.Pivot_NoValidCell);
            }
            if (plan.selectionHasError)
            {
                return ToolResult.Fail(SLICE_LOC.Pivot_ErrorCell);
            }
            // Exactly one row match and one column match are required. For example, a selection
            // yielding 2 row matches and 1 column match fails with both counts in the message.
            if (plan.selectionRows.Count != 1 || plan.selectionColumns.Count != 1)
            {
                return ToolResult.Fail(
                    SLICE_LOC.Pivot_SingleCellOnly + plan.selectionRows.Count +
                    SLICE_LOC.Pivot_ColumnsN + plan.selectionColumns.Count +
                    SLICE_LOC.Pivot_SelectSingleCell
                );
            }

            var rowMatch = plan.selectionRows[0];
            var colMatch = plan.selectionColumns[0];

            // Direction inferred vs explicit target
            if (!inferDirection)
            {
                if (string.IsNullOrWhiteSpace(targetRows) || string.IsNullOrWhiteSpace(targetTitles))
                {
                    return ToolResult.Fail(SLICE_LOC.Pivot_TargetsIncomplete);
                }
                // Dimension names compare case-insensitively, so both "Region" and "region" match
                // a TargetRows of "region".
                bool rowDimIsRows = string.Equals(rowMatch.dimension, targetRows, StringComparison.OrdinalIgnoreCase);
                bool colDimIsRows = string.Equals(colMatch.dimension, targetRows, StringComparison.OrdinalIgnoreCase);
                if (!rowDimIsRows && !colDimIsRows)
                {
                    return ToolResult.Fail(
                        SLICE_LOC.Pivot_DimensionNotFound + targetRows +
                        SLICE_LOC.Pivot_NoSelectedCells
                    );
                }
                // No change is made when the TargetRows dimension is the row-side match and
                // TargetTitles is "columns", or when it is the column-side match and TargetTitles
                // is "rows". These two literals compare case-sensitively, and this branch returns
                // success without writing anything.
                bool matches = (rowDimIsRows && targetTitles == "columns")
                            || (colDimIsRows && targetTitles == "rows");
                if (matches)
                {
                    return ToolResult.Ok(
                        SLICE_LOC.Pivot_DimensionAlready + targetRows +
                        SLICE_LOC.Pivot_SideAlreadyHasTarget + targetTitles +
                        SLICE_LOC.Pivot_NoChangeNeeded
                    );
                }
            }

            // Rebuild both formulas and write each into the other's cell.
            string newRowFormula = Transform(rowMatch.formula, false);
            // The row-side formula becomes a Titles(...) call and the column-side formula becomes a
            // Rows(...) call, each keeping its arguments.
            string newColFormula = Transform(colMatch.formula, true);

            // The targets are crossed: the rebuilt Titles formula goes to the column match's cell,
            // and the rebuilt Rows formula goes to the row match's cell. Coordinates and
            // dimension names are copied into locals before the write callback captures them.
            int rowRow = colMatch.row;
            int rowMatchCol = colMatch.column;
            int titleRow = rowMatch.row;
            int titleCol = rowMatch.column;

            string rowDimension = rowMatch.dimension;
            string colDimension = colMatch.dimension;

            // Both formulas are set inside one write callback, and the final argument is the
            // success message naming which dimension moved to which side.
            return await ExcelBridge.WriteToActiveSheet(worksheet =>
            {
                ((Range)worksheet.Cells[rowRow, rowMatchCol]).Formula = newRowFormula;
                ((Range)worksheet.Cells[titleRow, titleCol]).Formula = newColFormula;
            }, SLICE_LOC.Pivot_Swapped + rowDimension + SLICE_LOC.Pivot_ToColumnsAnd + colDimension + SLICE_LOC.Pivot_ToRows);
        }

        /// <summary>
        /// Rebuilds a pivot formula under the Rows or Titles function name,
        /// keeping all of its arguments.
        /// </summary>
        private static string Transform(string formula, bool toRows)
        {
            // For example, a formula whose split arguments are a, b and c becomes "Rows(a,b,c)" or
            // "Titles(a,b,c)", with each piece joined exactly as SplitRptArgs returned it.
            var pieces = AfFormula.SplitRptArgs(formula);
            return (toRows ? "Rows" : "Titles") + "(" + string.Join(",", pieces) + ")";
        }
    }
}
