/*
 * Sends an edited cell's value back to the cube server and then recalculates. WriteBackRange reads
 * the cell's formula and picks a path. For =CX formulas it either spreads the value over a
 * rectangle of matching cells or sends one cell update. For CUBESETCOUNT formulas whose first
 * argument starts with CX or RX, it rewrites the formula text with the new value instead. Both
 * write paths clear DBParametersCached around the formula parsing, put the captured formula back
 * in the cell, and recalculate according to Configuration().RefreshOnWriteback.
 */
namespace Pelbedex.TM1
{
    using ExcelDna.Integration;
    using Microsoft.Office.Interop.Excel;
    using System;
    using System.Collections.Generic;
    using System.Text;
    using Pelbedex.TM1.API;
    using Pelbedex.TM1.DB;

    /// <summary>
    /// Main class of the Excel add-in. Entry point of the add-in
    /// </summary>
    /// <seealso cref="ExcelDna.Integration.IExcelAddIn" />
    public partial class AddIn : IExcelAddIn
    {
        /// <summary>
        /// The formula is read before anything else because every write path and every early return
        /// assigns this captured text back to cell.Formula.
        /// </summary>
        private static void WriteBackRange(Microsoft.Office.Interop.Excel.Range cell)
        {
            string formula = cell.Formula;

            if (formula.StartsWith("=CX", StringComparison.OrdinalIgnoreCase) ||
                formula.StartsWith("=RX", StringComparison.OrdinalIgnoreCase))
            {
                // A formula starting with =RX enters the outer branch but skips this check, so
                // nothing is written for it.
                if (!formula.StartsWith("=RX", StringComparison.OrdinalIgnoreCase))
                {
                    Debug("Start sending update to TM1 for cell {address}. Formula: {formula}.", new object[] { cell.Address, formula });

                    // The value stays "=" when the cell is empty. Convert.ToString(null) returns
                    // an empty string, so a null Value2 also keeps "=".
                    object value = "=";

                    if (!string.IsNullOrEmpty(System.Convert.ToString(cell.Value2)))
                    {
                        value = cell.Value2;
                    }

                    Debug("Process formula for cell {address}. Value: {value}.", new object[] { cell.Address, value.ToString() });

                    // A spread runs only when the displayed text is numeric and the value string
                    // is recognised as a spread operator. Any other value goes to the single-cell
                    // update in the else branch.
                    if (Helper.IsNumeric((string)cell.Text) && DataSpread.IsDataSpreadOperator(value.ToString()))
                    {
                        Debug("Cell {address} is numeric and is a data spread operator. Spread will be executed", new object[] { cell.Address });

                        Microsoft.Office.Interop.Excel.Application xlApp = cell.Worksheet.Application;

                        // Events stay off while cells are marked dirty and formulas are
                        // reassigned. The finally block turns them back on and resets the cursor
                        // on every exit, including the returns inside the try.
                        Helper.DisableExcelEvents(xlApp);

                        xlApp.Cursor = Microsoft.Office.Interop.Excel.XlMousePointer.xlWait;

                        try
                        {
                            // get direction
                            DataSpread.Direction direction = DataSpread.ExtractSpreadDirection(value.ToString());

                            // set rows and columns
                            int fromRow;
                            int toRow;
                            int fromColumn;
                            int toColumn;

                            // With no direction, the rectangle is just the edited cell.
                            if (direction.IsNone)
                            {
                                fromRow = cell.Row;
                                toRow = cell.Row;
                                fromColumn = cell.Column;
                                toColumn = cell.Column;
                            }
                            else
                            {
                                // Each edge either extends to the used range or stays at the cell.
                                // Example: the used range starts at row 2 with 10 rows, the cell
                                // is in row 5, and the direction is down. Then fromRow = 5 and
                                // toRow = 2 + 10 - 1 = 11. Going up instead gives rows 2 to 5.
                                var usedRange = cell.Worksheet.UsedRange;

                                fromRow = direction.IsUp ? usedRange.Row : cell.Row;
                                toRow = direction.IsDown ? usedRange.Row + usedRange.Rows.Count - 1 : cell.Row;
                                fromColumn = direction.IsLeft ? usedRange.Column : cell.Column;
                                toColumn = direction.IsRight ? usedRange.Column + usedRange.Columns.Count - 1 : cell.Column;
                            }

                            // clear parameter cache
                            DBParametersCached.Clear();

                            // extract mdxInfo information from cell formula
                            DBFormula db = GetDBFormulaFromExcelFormula(xlApp, formula, value);

                            // check if db is not a null
                            if (db == null)
                            {
                                Warn("Cannot update cells. Information cannot be extracted from the cell formula {address}. Not a valid formula", new object[] { cell.Address, formula });
                                // The captured formula is restored before returning so the cell
                                // keeps its link.
                                cell.Formula = formula;

                                return;
                            }

                            // Holds the parsed formula of every cell in the rectangle that will
                            // receive the value in one batch call.
                            var updateCells = new List<IDB>();

                            // loop through range single cell set each cell
                            for (int ir = fromRow; ir <= toRow; ir++)
                            {
                                for (int ic = fromColumn; ic <= toColumn; ic++)
                                {
                                    // Cells uses 1-based worksheet row and column numbers,
                                    // matching Row, Column and UsedRange.
                                    Microsoft.Office.Interop.Excel.Range tempCell = cell.Worksheet.Cells[ir, ic] as Microsoft.Office.Interop.Excel.Range;

                                    // Only Update if the cell contains a formula anfd if the string is the same as DB or if the string is the same as other data source functions
                                    if (tempCell.HasFormula && (((string)tempCell.Formula).IndexOf("DB(", StringComparison.OrdinalIgnoreCase) >= 0 || ((string)tempCell.Formula).IndexOf("DBSUBMIT(", StringComparison.OrdinalIgnoreCase) >= 0 || ((string)tempCell.Formula).IndexOf("CELLPUT(", StringComparison.OrdinalIgnoreCase) >= 0 || ((string)tempCell.Formula).IndexOf("CELLPUT(", StringComparison.OrdinalIgnoreCase) >= 0))
                                    {
                                        var dbTemp = GetDBFormulaFromExcelFormula(tempCell);

                                        // A cell joins the batch only if it parses and points to
                                        // the same instance and cube as the edited cell. Dirty
                                        // then marks it for the next recalculation.
                                        if (dbTemp != null && dbTemp.Instance == db.Instance && dbTemp.Cube == db.Cube)
                                        {
                                            updateCells.Add(dbTemp);
                                            tempCell.Dirty();
                                        }
                                    }
                                    else if (!tempCell.HasFormula && tempCell.Address == cell.Address)
                                    {
                                        updateCells.Add(db);
                                        tempCell.Dirty();
                                    }
                                }
                            }

                            try
                            {
                                // update cells
                                ((Dictionary<string, Instance>)Instances.Current)[db.Instance].UpdateCubeCells(updateCells, value.ToString()).Wait();

                                // Reset Formula
                                cell.Formula = formula;

                                // Calculate sheet
                                if (Configuration().RefreshOnWriteback == 1)
                                {
                                    // Setting 1 recalculates through CalculateSheet, setting 2
                                    // through Calculate, and any other setting calculates only
                                    // this worksheet.
                                    Commands.CalculateSheet();
                                }
                                else if (Configuration().RefreshOnWriteback == 2)
                                {
                                    Commands.Calculate();
                                }
                                else
                                {
                                    cell.Worksheet.Calculate();
                                }
                            }
                            catch (Exception e)
                            {
                                // On failure, the cell gets its captured formula back even though
                                // no value was written.
                                Error(e, "Failed to batch update cells : {address}", new object[] { cell.Address[true, true, XlReferenceStyle.xlA1, true, null] });

                                // Reset Formula
                                cell.Formula = formula;
                            }

                            // The cache is cleared again so values cached while parsing this batch
                            // are not reused later.
                            DBParametersCached.Clear();

                            // The return runs the finally block, which restores events and the
                            // cursor.
                            return;
                        }
                        catch (Exception e)
                        {
                            Error(e, "Failed to write the value in : {address}", new object[] { cell.Address });

                            // Reset Formula
                            cell.Formula = formula;
                        }
                        finally
                        {
                            Helper.EnableExcelEvents(xlApp);
                            xlApp.Cursor = Microsoft.Office.Interop.Excel.XlMousePointer.xlDefault;
                        }
                    }
                    else
                    {
                        // The cache is cleared before parsing so the parse does not use values
                        // cached by an earlier write.
                        DBParametersCached.Clear();

                        // extract mdxInfo information from cell formula
                        DBFormula db = GetDBFormulaFromExcelFormula(cell.Worksheet.Application, formula, value);

                        // Clear cache after the calculation
                        DBParametersCached.Clear();

                        // check if db is not a null
                        if (db == null)
                        {
                            Warn("Cannot update cells. Information cannot be extracted from the cell formula {address}. Not a valid formula", new object[] { cell.Address, formula });
                            cell.Formula = formula;

                            return;
                        }

                        try
                        {
                            // write cell values
                            ((Dictionary<string, Instance>)Instances.Current)[db.Instance].UpdateCubeCell(db).Wait();

                            // Reset Formula
                            cell.Formula = formula;

                            // Calculate sheet
                            if (Configuration().RefreshOnWriteback == 1)
                            {
                                // Unlike the spread path, there is no fallback here, so any
                                // setting other than 1 or 2 triggers no recalculation.
                                Commands.CalculateSheet();
                            }
                            else if (Configuration().RefreshOnWriteback == 2)
                            {
                                Commands.Calculate();
                            }
                        }
                        catch (Exception e)
                        {
                            // The captured formula is restored even when the update fails.
                            Error(e, "Failed to update cell : {address}", new object[] { cell.Address[true, true, XlReferenceStyle.xlA1, true, null] });

                            // Reset Formula
                            cell.Formula = formula;
                        }
                    }
                }
            }
            else if (formula.StartsWith("=CUBESETCOUNT(\"CX", StringComparison.OrdinalIgnoreCase) && cell.Value2 != null)
            {
                // Only a non-null cell value reaches this point, and the rewritten formula is
                // assigned directly rather than sent to the server.
                var parameters = FunctionHelper.ExtractFormulaParameters(formula);

                // If the formula has neither 3 nor 4 parameters, the cell ends up with the bare
                // "=" formula.
                string newCSSCformula = "=";

                if (parameters.Count == 3)
                {
                    // With three parameters, the third one is dropped and replaced by the cell's
                    // value.
                    newCSSCformula = string.Format(
                            Localization.Messages.DY(),
                            parameters[0],
                            parameters[1],
                            cell.Value2);
                }
                else if (parameters.Count == 4)
                {
                    // With four parameters, the third is replaced by the cell's value and the
                    // fourth is kept.
                    newCSSCformula = string.Format(
                            Localization.Messages.Dy(),
                            parameters[0],
                            parameters[1],
                            cell.Value2,
                            parameters[3]);
                }

                cell.Formula = newCSSCformula;
            }
            else if (formula.StartsWith("=CUBESETCOUNT(\"RX", StringComparison.OrdinalIgnoreCase) && cell.Value2 != null)
            {
                var parameters = FunctionHelper.ExtractFormulaParameters(formula);
                // The formula is rebuilt by joining the extracted parameters with commas after "="
                // and closing it with a parenthesis.
                StringBuilder newRSSCformula = new StringBuilder();

                newRSSCformula.Append("=");

                for (int i = 0; i < parameters.Count; i++)
                {
                    // Only the sixth parameter (index 5) is replaced by the formatted cell value.
                    // A formula with fewer than six parameters is rebuilt without the new value.
                    if (i == 5)
                    {
                        newRSSCformula.AppendFormat(Localization.Messages.dA(), cell.Value2);
                    }
                    else
                    {
                        newRSSCformula.Append(parameters[i]);
                    }

                    // No comma follows the last parameter. With four parameters p0 to p3, the
                    // result is "=" p0,p1,p2,p3 ")".
                    if (i < parameters.Count - 1)
                    {
                        newRSSCformula.Append(",");
                    }
                }

                newRSSCformula.Append(")");

                var newRSSCformulaStr = newRSSCformula.ToString();

                cell.Formula = newRSSCformulaStr;
            }
        }
    }
}
