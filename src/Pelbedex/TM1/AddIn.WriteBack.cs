/*
 * Handles a user's edit to a worksheet cell in one of two ways: it writes the typed value back to
 * TM1 cubes, or it rewrites a DGET/DGETV formula into its setter form. For DBRW formulas it parses
 * the formula into a cell descriptor and sends a single update. When the typed text is a
 * data-spread operator, it instead collects the matching DBRW cells in the spread area and sends
 * them in one batch. After writing, it puts the formula back into the cell and recalculates
 * according to NAMESPACE_OBJ.RefreshOnWriteback. The shared DBParametersCached dictionary is
 * cleared around each parse so cached parameters do not carry over between edits.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using ExcelDna.Integration;
using Pelbedex.TM1.API;
using Converter = System.Convert;

using System.Linq;
using System.Text;
using System.Windows.Forms;
using Pelbedex.TM1.DB;
using ExcelDna.Integration.CustomUI;
using Microsoft.Office.Interop.Excel;
using Application = Microsoft.Office.Interop.Excel.Application;
using CheckBox = System.Windows.Controls.CheckBox;
using Cursor = Microsoft.Office.Interop.Excel.XlMousePointer;
using DataView = System.Data.DataView;
using Range = Microsoft.Office.Interop.Excel.Range;
using ToolTip = System.Windows.Controls.ToolTip;


namespace Pelbedex.TM1
{
    public partial class AddIn : IExcelAddIn
    {
        /// <summary>
        /// Relies on formula holding the cell's formula text while targetChange.Value2 holds what
        /// the user typed. Every DBRW write path assigns formula back to the cell, including the
        /// error paths.
        /// </summary>
        private static void WorksheetChange_Internal(Microsoft.Office.Interop.Excel.Range targetChange)
        {
            if (formula.StartsWith("=DBRW(", StringComparison.OrdinalIgnoreCase) || formula.StartsWith("DBRW(", StringComparison.OrdinalIgnoreCase))
            {
                // A DBRW whose first argument is an empty string skips write-back. It falls to the
                // DGET/DGETV checks, which a DBRW prefix does not match, so the edit is left as
                // typed.
                if (!formula.StartsWith("=DBRW(\"\",", StringComparison.OrdinalIgnoreCase))
                {
                    Debug($"Worksheet Change: Range = {targetChange.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing)}, Formula = {formula}");

                    // An empty or null Value2 becomes "", so the ToString calls below always have
                    // an object to work on.
                    object valueToProcess = "";

                    if (!string.IsNullOrEmpty(Convert.ToString(targetChange.Value2)))
                    {
                        valueToProcess = targetChange.Value2;
                    }

                    Debug($"Value running via worksheet change = {valueToProcess.ToString()}");

                    // Numeric input always takes the single-cell path below. Only non-numeric text
                    // that DataSpread recognises as an operator starts a spread.
                    if (!valueToProcess.ToString().IsNumeric() && DataSpread.IsDataSpreadOperator(valueToProcess.ToString()))
                    {
                        Debug($"DataSpread detected for cell {targetChange.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing)}");

                        var app = targetChange.Worksheet.Application;
                        // Paired with EnableExcelEvents in the finally block, so it is undone even
                        // when building or sending the cells throws.
                        app.DisableExcelEvents();

                        app.Cursor = Cursor.xlWait;
                        try
                        {
                            // STEP #0 Extract Spread Direction
                            var direction = DataSpread.ExtractSpreadDirection(valueToProcess.ToString());

                            int fromRow;
                            int toRow;
                            int fromColumn;
                            int toColumn;
                            // With no direction, the area is just the edited cell.
                            if (direction.IsNone)
                            {
                                fromRow = targetChange.Row;
                                toRow = targetChange.Row;
                                fromColumn = targetChange.Column;
                                toColumn = targetChange.Column;
                            }
                            else
                            {
                                var usedRange = targetChange.Worksheet.UsedRange;

                                // Each direction stretches one edge to the used range's edge.
                                // Example: used range starting at B3 with 10 rows and 5 columns,
                                // target D6, direction down and right. That gives rows 6 to
                                // 3+10-1=12 and columns 4 to 2+5-1=6.
                                fromRow = direction.IsUp ? usedRange.Row : targetChange.Row;
                                toRow = direction.IsDown ? usedRange.Row + usedRange.Rows.Count - 1 : targetChange.Row;
                                fromColumn = direction.IsLeft ? usedRange.Column : targetChange.Column;
                                toColumn = direction.IsRight ? usedRange.Column + usedRange.Columns.Count - 1 : targetChange.Column;
                            }

                            // clear the dictionary
                            DBParametersCached.Clear();
                            // The source descriptor is parsed with the typed value. Its Instance
                            // and Cube decide which other cells in the area join the spread.
                            var dbFormulaSource = GetDBFormulaFromExcelFormula(app, formula, valueToProcess);

                            // Step #1 Create the cells to process in the TM1 instance

                            var cells = new List<IDB>();
                            for (int row = fromRow; row <= toRow; row++)
                            {
                                for (int column = fromColumn; column <= toColumn; column++)
                                {
                                    var cell = targetChange.Worksheet.Cells[row, column] as Microsoft.Office.Interop.Excel.Range;

                                    // Matches cells whose formula starts with a DBRW call. The
                                    // third test is already covered by the first.
                                    if (Convert.ToBoolean(cell.HasFormula) && Convert.ToBoolean(cell.Formula.StartsWith("=DBRW(", StringComparison.OrdinalIgnoreCase) ||
                                                                                                cell.Formula.StartsWith("DBRW(", StringComparison.OrdinalIgnoreCase) ||
                                                                                                cell.Formula.StartsWith("=DBRW(\"\"", StringComparison.OrdinalIgnoreCase)))
                                    {
                                        var dbFormula = GetDBFormulaFromExcelFormula(cell);

                                        // Cells that fail to parse, or that point at another
                                        // instance or cube, are left out of the batch.
                                        if (dbFormula != null
                                            && dbFormula.Instance == dbFormulaSource.Instance
                                            && dbFormula.Cube == dbFormulaSource.Cube)
                                        {
                                            cells.Add(dbFormula);
                                            cell.Dirty();
                                        }
                                    }
                                    else
                                    {
                                        // The edited cell now holds the typed operator rather than
                                        // a formula. It is added through the source descriptor,
                                        // but only when its address equals the target's.
                                        if (Convert.ToBoolean(cell.HasFormula == false))
                                        {
                                            if (cell.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing) == targetChange.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing))
                                            {
                                                cells.Add(dbFormulaSource);
                                                cell.Dirty();
                                            }
                                        }
                                    }
                                }
                            }

                            try
                            {
                                // All collected cells go in one call together with the operator
                                // text. Wait blocks until the update finishes and surfaces its
                                // failure to the catch below.
                                Instances.Current[dbFormulaSource.Instance].UpdateCubeCells(cells, valueToProcess.ToString()).Wait();

                                // Puts the DBRW formula back in place of the operator text the
                                // user typed.
                                targetChange.Formula = formula;

                                // DataOnly recalculates the sheet through Commands and
                                // FullRecalculation recalculates everything. Any other setting
                                // recalculates just this worksheet.
                                if (NAMESPACE_OBJ.RefreshOnWriteback == (int)WriteBackRefreshType.DataOnly)
                                {
                                    Commands.CalculateSheet();
                                }
                                else if (NAMESPACE_OBJ.RefreshOnWriteback == (int)WriteBackRefreshType.FullRecalculation)
                                {
                                    Commands.Calculate();
                                }
                                else
                                {
                                    targetChange.Worksheet.Calculate();
                                }
                            }
                            catch (Exception error)
                            {
                                // The formula is restored on failure as well, so the cell never
                                // keeps the operator text.
                                Error(error, $"Error updating TM1 Cube", targetChange.get_Address(true, true, XlReferenceStyle.xlA1, true, null));
                                targetChange.Formula = formula;
                            }

                            DBParametersCached.Clear();
                        }
                        catch (Exception error)
                        {
                            // Catches failures while parsing or collecting cells, before any cube
                            // update was sent.
                            Error(error, $"Error creating TM1 Cube Cells", targetChange.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing));
                            targetChange.Formula = formula;
                        }
                        finally
                        {
                            app.EnableExcelEvents();
                            app.Cursor = Cursor.xlDefault;
                        }
                    }
                    else
                    {
                        // Clearing before and after the parse keeps this single-cell lookup from
                        // reusing or leaving behind cached parameters.
                        DBParametersCached.Clear();
                        var dbFormula = GetDBFormulaFromExcelFormula(targetChange.Worksheet.Application, formula, valueToProcess);
                        DBParametersCached.Clear();

                        // update TM1 cube cell
                        try
                        {
                            // Sends just this one cell, carrying the value parsed into dbFormula.
                            Instances.Current[dbFormula.Instance].UpdateCubeCell(dbFormula).Wait();
                            targetChange.Formula = formula;

                            // Unlike the spread path, there is no fallback here. Other refresh
                            // settings leave recalculation to Excel.
                            if (NAMESPACE_OBJ.RefreshOnWriteback == (int)WriteBackRefreshType.DataOnly)
                            {
                                Commands.CalculateSheet();
                            }
                            else if (NAMESPACE_OBJ.RefreshOnWriteback == (int)WriteBackRefreshType.FullRecalculation)
                            {
                                Commands.Calculate();
                            }
                        }
                        catch (Exception error)
                        {
                            Error(error, $"Error formula TM1 Cube Cell Update", targetChange.get_Address(true, true, XlReferenceStyle.xlA1, true, null));
                            targetChange.Formula = formula;
                        }
                    }

                    // Every DBRW edit that reaches this point ends here, so it never reaches the
                    // DGET/DGETV rewriting below.
                    return;
                }
            }

            // A DGET edit with a value turns the cell into a DSET call: DSET for three parameters,
            // DSETR for four. With any other count, newFormula stays "" and that empty string is
            // written.
            if (formula.StartsWith(TM1CubeFormulaElement.DGET, StringComparison.OrdinalIgnoreCase) && targetChange.Value2 != null)
            {
                var formulaParameters = FunctionHelper.ExtractFormulaParameters(formula);

                var newFormula = "";
                if (formulaParameters.Count == 3)
                {
                    // The first two parameters are wrapped in quotes and the third is replaced by
                    // the typed value. Example: parameters p0, p1, p2 and typed 42 give
                    // =DSET("p0", "p1", 42).
                    newFormula = string.Format("=DSET(\"{0}\", \"{1}\", {2})", formulaParameters[0], formulaParameters[1], targetChange.Value2);
                }
                else if (formulaParameters.Count == 4)
                {
                    // Same as DSET, with the fourth parameter carried over unquoted after the
                    // value.
                    newFormula = string.Format("=DSETR(\"{0}\", \"{1}\", {2}, {3})", formulaParameters[0], formulaParameters[1], targetChange.Value2, formulaParameters[3]);
                }

                targetChange.Formula = newFormula;
            }
            else if (formula.StartsWith(TM1CubeFormulaElement.DGETV, StringComparison.OrdinalIgnoreCase) && targetChange.Value2 != null)
            {
                var formulaParameters = FunctionHelper.ExtractFormulaParameters(formula);

                var builder = new StringBuilder();
                builder.Append("=DSETVM(");

                for (int index = 0; index < formulaParameters.Count; index++)
                {
                    if (index == 5)
                    {
                        builder.Append($"{targetChange.Value2}");
                    }
                    else
                    {
                        builder.Append($"{formulaParameters[index]}");
                    }

                    // A separator is added after every parameter except the last, so the call has
                    // no trailing comma.
                    if (index < formulaParameters.Count - 1)
                        builder.Append(", ");
                }

                builder.Append(")");

                var newFormula = builder.ToString();
                targetChange.Formula = newFormula;
            }
        }
    }
}
