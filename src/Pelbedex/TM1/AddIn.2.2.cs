/*
 * Runs three add-in actions built around the shared static dbFormula, which must already describe
 * a cube cell. DataSpreadUI shows a spreading dialog and finds the formula cells to update. It
 * takes the DBW/DBWA formula cells inside a rectangle derived from the selection and the chosen
 * direction, keeping those that point at the same instance and cube. It sends them to that
 * instance as one cell-update request and then recalculates. TraceRules turns the same tuple into
 * a URL and opens it in a browser window. GetDBFormulaFromExcelFormula parses formula text into a
 * DBFormula.
 */
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Windows;
using Pelbedex.ExcelDnA;
using Pelbedex.TM1.API;
using Pelbedex.TM1.DB;
using Pelbedex.TM1.UI;
using Pelbedex.TM1.UDF;
using RuntimeBinder = Microsoft.CSharp.RuntimeBinder;
using static Pelbedex.TM1.API.MemberHelper;
using static Pelbedex.TM1.UDF.FunctionHelper;
using Application = Microsoft.Office.Interop.Excel.Application;

namespace Pelbedex.TM1
{
    public partial class AddIn : IExcelAddIn
    {
        public static void DataSpreadUI()
        {
            // The dialog is seeded from dbFormula, so that field must be set before this runs;
            // nothing happens unless the dialog returns true.
            DataSpreading dataSpreadingUI = new DataSpreading(dbFormula);
            if (dataSpreadingUI.ShowDialog() == true)
            {
                Instance instance = null;
                try
                {
                    // Failing to resolve the instance ends here, before Excel events or the cursor
                    // are changed, so nothing needs restoring.
                    instance = Instances.Current[dbFormula.Instance];
                }
                catch (Exception e)
                {
                    Error(e, $"Error when updating cube from Data Spreading");
                    return;
                }

                Application app = (ExcelDnaUtil.Application as Application);
                Worksheet workSheet = app.ActiveSheet as Worksheet;

                // Events stay off and the cursor stays busy while cells are read and dirtied; the
                // finally block restores both, even after the early return in the outer catch.
                Helper.DisableExcelEvents(app);
                app.Cursor = XlMousePointer.xlWait;

                try
                {
                    Range selection = app.Selection;
                    Range selectionCell = selection.Cells[1, 1];
                    int rowBegin, rowEnd, columnBegin, columnEnd;
                    // With no direction, or with AllLeaf, only the top-left cell of the selection
                    // is sent.
                    if (dataSpreadingUI.SelectedOption.Direction.NoDirection || dataSpreadingUI.SelectedOption.Direction.AllLeaf == true)
                    {
                        rowBegin = selectionCell.Row;
                        rowEnd = selectionCell.Row;
                        columnBegin = selectionCell.Column;
                        columnEnd = selectionCell.Column;
                    }
                    else
                    {
                        Range rangeDirection = null;
                        // A single selected cell gives no extent of its own, so the sheet's used
                        // range bounds the spread instead.
                        if (selection.Count > 1)
                            rangeDirection = selection;
                        else
                            rangeDirection = workSheet.UsedRange;

                        // Each flag stretches one edge to the bounding range. For example, a
                        // selected cell at row 5, column 3 with Down only, and a used range
                        // starting at row 2 with 10 rows, scans rows 5 to 11 (2+10-1) in column 3.
                        rowBegin = dataSpreadingUI.SelectedOption.Direction.Up == true ? rangeDirection.Row : selectionCell.Row;
                        rowEnd = dataSpreadingUI.SelectedOption.Direction.Down == true ? rangeDirection.Row + rangeDirection.Rows.Count - 1 : selectionCell.Row;
                        columnBegin = dataSpreadingUI.SelectedOption.Direction.Left == true ? rangeDirection.Column : selectionCell.Column;
                        columnEnd = dataSpreadingUI.SelectedOption.Direction.Right == true ? rangeDirection.Column + rangeDirection.Columns.Count - 1 : selectionCell.Column;
                    }

                    // The parameter cache is emptied before and after the scan, so formula
                    // arguments are evaluated fresh against the current sheet.
                    DBParametersCached.Clear();
                    
                    List<IDB> dbFormulas = new List<IDB>();

                    for (int row = rowBegin; row <= rowEnd; row++)
                    {
                        for (int column = columnBegin; column <= columnEnd; column++)
                        {
                            dynamic cellValue = workSheet.Cells[row, column] as Range;

                            if (cellValue.HasFormula == true)
                            {
                                // Only cells whose formula begins with one of the two
                                // write-formula prefixes are considered; the comparison ignores
                                // case.
                                if (cellValue.Formula.StartsWith(DBW_FORMULA, StringComparison.OrdinalIgnoreCase) || cellValue.Formula.StartsWith(DBWA_FORMULA, StringComparison.OrdinalIgnoreCase))
                                {
                                    DBFormula dBFormulaFromCell = GetDBFormulaFromExcelFormula(cellValue);

                                    // Cells that fail to parse are skipped. So are cells that
                                    // target another instance or cube, because the request below
                                    // names a single cube. Each kept cell is marked dirty so it
                                    // recalculates after the write.
                                    if (dBFormulaFromCell != null && dBFormulaFromCell.Instance == dbFormula.Instance && dBFormulaFromCell.Cube == dbFormula.Cube)
                                    {
                                        dbFormulas.Add(dBFormulaFromCell);
                                        cellValue.Dirty();
                                    }
                                }
                            }
                        }
                    }

                    try
                    {
                        TM1CellUpdateRequest tM1CellUpdateRequest = new TM1CellUpdateRequest();
                        tM1CellUpdateRequest.Cells = new List<TM1Tuple>();
                        tM1CellUpdateRequest.Cube = $"{dbFormula.Cube}";

                        // Each cell becomes one tuple of fully qualified member names, in the
                        // order the formula's Tuple lists them.
                        for (int i = 0; i < dbFormulas.Count; i++)
                        {
                            TM1Tuple tM1Tuple = new TM1Tuple();
                            tM1Tuple.Tuple = new List<string>();
                            foreach (IMember member in dbFormulas[i].Tuple)
                            {
                                tM1Tuple.Tuple.Add($"[{member.Dimension}].[{member.Hierarchy}].[{member.Element}]");
                            }
                            tM1CellUpdateRequest.Cells.Add(tM1Tuple);
                        }

                        // The dialog's spreading command is sent as the value, and the server
                        // applies it across all listed cells.
                        tM1CellUpdateRequest.Value = dataSpreadingUI.SpreadingCommand;

                        // Reference cube and cell are only set when the chosen option carries a
                        // reference.
                        if (dataSpreadingUI.SelectedOption != null && dataSpreadingUI.SelectedOption.Reference != null)
                        {
                            tM1CellUpdateRequest.ReferenceCube = $"{dataSpreadingUI.SelectedOption.Reference.Cube}";
                            tM1CellUpdateRequest.ReferenceCell = new List<string>();
                            foreach (Member member in dataSpreadingUI.SelectedOption.Reference.Cell)
                            {
                                tM1CellUpdateRequest.ReferenceCell.Add($"[{member.Dimension}].[{member.Hierarchy}].[{member.Element}]");
                            }
                        }

                        try
                        {
                            // Wait blocks Excel's thread until the server answers. A failed update
                            // is reported, but the recalculation below still runs.
                            instance.UpdateCubeCells(tM1CellUpdateRequest).Wait();
                        }
                        catch (Exception e)
                        {
                            Error(e, $"Error when Updating cube. Check configuration");
                        }

                        // The refresh scope comes from the writeback setting: sheet, whole
                        // application, or otherwise just the active worksheet.
                        if (Settings.RefreshOnWriteback == ((int)RefreshChoice.Sheet))
                        {
                            Commands.CalculateSheet();
                        }
                        else if (Settings.RefreshOnWriteback == ((int)RefreshChoice.Application))
                        {
                            Commands.Calculate();
                        }
                        else
                        {
                            workSheet.Calculate();
                        }
                    }

                    catch (Exception e)
                    {
                        Error(e, "Error when writting back to the TM1 server");
                    }

                    DBParametersCached.Clear();
                }
                catch (Exception e)
                {
                    Error(e, $"Error when updating cube from Data Spreading");
                    return;
                }
                finally
                {
                    Helper.EnableExcelEvents(app);
                    app.Cursor = XlMousePointer.xlDefault;
                }
            }
        }

        /// <summary>
        /// Opens a rule trace for the cell described by dbFormula and activeCell.
        /// </summary>
        public static void TraceRules()
        {
            List<string> members = new List<string>();

            foreach (Member member in dbFormula.Tuple)
            {
                // Dimension, hierarchy and element names are each passed through EscapeURLName
                // twice, while instance and cube below are escaped once.
                string membersFormatted = $"[{EscapeURLName(EscapeURLName(member.Dimension))}].[{EscapeURLName(EscapeURLName(member.Hierarchy))}].[{EscapeURLName(EscapeURLName(member.Element))}]";
                members.Add(membersFormatted);
            }

            // Members are joined with commas into one tuple string for the query.
            string memberFormated = string.Join(",", members.ToArray());

            Instance instance;
            try
            {
                instance = Instances.Current[dbFormula.Instance];
            }
            catch (Exception e)
            {
                Error(e, "ERROR when tracing rules for ", dbFormula.Instance);
                return;
            }

            string URL = null;
            // Rule-calculated cells are sent as "tuple"; any other status is sent as
            // "tupleConsolidation".
            if (activeCell.Status == CellTypes.Rule)
            {
                URL = $"{Settings.UrlInUse}?instance={EscapeURLName(instance.Name)}&cube={EscapeURLName(dbFormula.Cube)}&tuple={memberFormated}";
            }
            else
            {
                URL = $"{Settings.UrlInUse}?instance={EscapeURLName(instance.Name)}&cube={EscapeURLName(dbFormula.Cube)}&tupleConsolidation={memberFormated}";
            }

            Web().ShowBrowser("Trace Rules", URL);
        }

        /// <summary>
        /// Returns null for formulas without a write prefix, for parameters that evaluate to
        /// errors, and when building fails.
        /// </summary>
        public static DBFormula GetDBFormulaFromExcelFormula(Application app, string formula, object value)
        {
            if (formula.StartsWith(DBW_FORMULA, StringComparison.OrdinalIgnoreCase) || formula.StartsWith(DBWA_FORMULA, StringComparison.OrdinalIgnoreCase))
            {
                FunctionType type = FunctionType.DBR;

                // A DBW prefix maps to FunctionType.DBR and a DBWA prefix to FunctionType.DBH.
                if (formula.StartsWith(DBW_FORMULA, StringComparison.OrdinalIgnoreCase))
                {
                    type = FunctionType.DBR;
                }
                else if (formula.StartsWith(DBWA_FORMULA, StringComparison.OrdinalIgnoreCase))
                {
                    type = FunctionType.DBH;
                }

                // Parameters are evaluated through the shared cache, which DataSpreadUI clears
                // around its scan.
                List<string> parameters = ExtractFormulaParametersEvaluatedCache(app, formula);

                foreach (string parameter in parameters)
                {
                    // A single #VALUE! text or connection-error marker among the evaluated
                    // parameters makes the whole formula unusable.
                    if (parameter == ExcelError.ExcelErrorValue.ToString() || parameter == ErrorConnect())
                    {
                        return null;
                    }
                }

                DBFormula dbFormula = null;
                
                try
                {
                    dbFormula = BuildDBFormula(type, parameters, value);
                }
                catch (Exception e)
                {
                    // Build errors are reported with the formula text and then fall through to
                    // return null.
                    Error(e, "Error when getting DBFormula from the Excel formula : {0} ", formula);
                }

                return dbFormula;
            }

            return null;
        }
    }
}
