/*
 * Spreads a value over worksheet cells that hold lookup formulas, opens a rule trace for the
 * active cell, and turns a lookup formula's text into a formula object. DataSpreadUI shows the
 * spreading dialog and collects cells in the chosen direction whose formulas target the same
 * instance and cube as activeFormula. It sends them as one update request and then recalculates.
 * TraceRules builds a REST trace address from activeFormula's tuple and shows it in a browser
 * window. All of them rely on the shared activeFormula, and TraceRules also on activeCell, being
 * set before they are called.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Diagnostics;
using System.Linq;

using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;

using Pelbedex.TM1.API;
using Pelbedex.TM1.UI;
using Pelbedex.TM1.UDF;
using Pelbedex.TM1.DB;

using EXCEL = Microsoft.Office.Interop.Excel;

namespace Pelbedex.TM1
{
    public partial class AddIn : IExcelAddIn
    {
        /// <summary>
        /// Does nothing when the dialog is cancelled or the instance lookup throws; every later
        /// failure is reported through Error instead of propagating to Excel.
        /// </summary>
        public static void DataSpreadUI()
        {
            var dialog = new UI.DataSpreading(activeFormula, GetSelectedNumericValue());
            if (dialog.ShowDialog() == true)
            {
                Instance instance = null;
                try
                {
                    instance = Instances.Current[activeFormula.Instance];
                }
                catch (Exception ex)
                {
                    Error(ex, "Error connecting to TM1 server: {0}", activeFormula?.Instance);
                    return;
                }

                var app = ExcelDnaUtil.Application as EXCEL.Application;
                var worksheet = app.ActiveSheet as EXCEL.Worksheet;

                // From here Excel events are off and the wait cursor is on; the finally block
                // below restores both, so any new exit path must stay inside that try.
                Helper.DisableExcelEvents(app);
                app.Cursor = EXCEL.XlMousePointer.xlWait;

                try
                {
                    var selectRange = app.Selection as EXCEL.Range;
                    var refCell = selectRange.Cells[1, 1] as EXCEL.Range;
                    var firstRow = refCell.Row;
                    var lastRow = refCell.Row;
                    var firstColumn = refCell.Column;
                    var lastColumn = refCell.Column;

                    // A no-direction or all-leaf choice keeps the span at the single top-left cell
                    // of the selection.
                    if (dialog.SelectedOption.Direction.NoDirection || dialog.SelectedOption.Direction.AllLeaf.HasValue)
                    {
                        firstRow = refCell.Row;
                        lastRow = refCell.Row;
                        firstColumn = refCell.Column;
                        lastColumn = refCell.Column;
                    }
                    else
                    {
                        EXCEL.Range rangeEnclosing = null;
                        // With several cells selected, the selection bounds the spread; with one
                        // cell, the sheet's used range does. Example: selection B2:D5 with Down
                        // and Right gives rows 2 to 2+4-1=5 and columns 2 to 2+3-1=4, starting
                        // from the top-left cell B2.
                        if (selectRange.Count > 1)
                        {
                            rangeEnclosing = selectRange;
                        }
                        else
                        {
                            rangeEnclosing = worksheet.UsedRange;
                        }

                        firstRow = dialog.SelectedOption.Direction.Up == true ? rangeEnclosing.Row : refCell.Row;
                        lastRow = dialog.SelectedOption.Direction.Down == true ? rangeEnclosing.Row + rangeEnclosing.Rows.Count - 1 : refCell.Row;
                        firstColumn = dialog.SelectedOption.Direction.Left == true ? rangeEnclosing.Column : refCell.Column;
                        lastColumn = dialog.SelectedOption.Direction.Right == true ? rangeEnclosing.Column + rangeEnclosing.Columns.Count - 1 : refCell.Column;
                    }

                    // The parameter cache is emptied before the scan so formula parsing in this
                    // pass starts without earlier entries.
                    DBParametersCached.Clear();

                    var formulas = new List<IDB>();
                    for (int row = firstRow; row <= lastRow; row++)
                    {
                        for (int column = firstColumn; column <= lastColumn; column++)
                        {
                            EXCEL.Range range = worksheet.Cells[row, column] as EXCEL.Range;

                            // Only cells whose formula text starts with Formula.DBR, with or
                            // without a leading equals sign, are considered.
                            if (range.HasFormula == true
                                && (range.Formula.ToString().StartsWith("=" + Formula.DBR, StringComparison.OrdinalIgnoreCase)
                                    || range.Formula.ToString().StartsWith(Formula.DBR, StringComparison.OrdinalIgnoreCase)
                                    ))
                            {
                                var formula = GetDBFormulaFromExcelFormula(range);
                                // Cells that point at another instance or cube are skipped, since
                                // the request below names only activeFormula's cube.
                                if (formula != null
                                    && formula.Instance == activeFormula.Instance
                                    && formula.Cube == activeFormula.Cube)
                                {
                                    formulas.Add(formula);
                                    // Dirty marks the cell so Excel recalculates it when the
                                    // refresh below runs.
                                    range.Dirty();
                                }
                            }
                        }
                    }

                    try
                    {
                        // Each collected formula becomes one tuple of bracketed names such as
                        // [Dim].[Hier].[Elem], in scan order, row by row and left to right.
                        var request = new TM1CellUpdateRequest();
                        request.Cells = new List<TM1Tuple>();
                        request.Cube = $"[{activeFormula.Cube}]";
                        for (int p = 0; p < formulas.Count; p++)
                        {
                            var c = new TM1Tuple();
                            c.Tuple = new List<string>();
                            foreach (var element in formulas[p].Tuple)
                            {
                                c.Tuple.Add("[" + element.Dimension + "].[" + element.Hierarchy + "].[" + element.Element + "]");
                            }
                            request.Cells.Add(c);
                        }
                        // The dialog's spreading command is sent as the value. A reference cube
                        // and cell are added only when the chosen option carries a reference.
                        request.Value = dialog.SpreadingCommand;

                        if (dialog.SelectedOption != null && dialog.SelectedOption.Reference != null)
                        {
                            request.ReferenceCube =  $"[{dialog.SelectedOption.Reference.Cube}]";
                            request.ReferenceCell = new List<string>();
                            foreach (var element in dialog.SelectedOption.Reference.Cell)
                            {
                                request.ReferenceCell.Add("[" + element.Dimension + "].[" + element.Hierarchy + "].[" + element.Element + "]");
                            }
                        }

                        try
                        {
                            // Wait blocks the Excel thread until the server answers. A write
                            // failure is reported, but the sheet is still recalculated below.
                            instance.UpdateCubeCells(request).Wait();
                        }
                        catch (Exception ex)
                        {
                            Error(ex, "Error writing {0}", instance.Name);
                        }
                        // RefreshOnWriteback sets the refresh scope: 1 calls
                        // Commands.CalculateSheet, 2 calls Commands.Calculate, and any other value
                        // recalculates only the active worksheet.
                        if (General().RefreshOnWriteback == 1)
                        {
                            Commands.CalculateSheet();
                        }
                        else if (General().RefreshOnWriteback == 2)
                        {
                            Commands.Calculate();
                        }
                        else
                        {
                            worksheet.Calculate();
                        }
                    }
                    catch (Exception ex)
                    {
                        Error(ex, "Error updating cells");
                    }
                    // Cleared again so parameter values cached during this pass are not reused by
                    // later calculations.
                    DBParametersCached.Clear();
                }
                catch (Exception ex)
                {
                    Error(ex, "Something went wrong");
                }
                finally
                {
                    // Runs even after an error, so Excel never stays with events off or a wait
                    // cursor.
                    Helper.EnableExcelEvents(app);
                    app.Cursor = EXCEL.XlMousePointer.xlDefault;
                }
            }
        }

        public static void TraceRules()
        {
            // Each member becomes its dimension, hierarchy and element names joined by a
            // percent-encoded quote-comma-quote. Each name is escaped twice because, as the
            // comment notes, single escaping caused REST errors.
            var tuple = new List<string>();
            foreach (var member in activeFormula.Tuple)
            {
                // double escape to preven REST HTTP error
                string dimJSON = MemberHelper.EscapeURLName(MemberHelper.EscapeURLName(member.Dimension))
                    + "%27%2C%27"
                    + MemberHelper.EscapeURLName(MemberHelper.EscapeURLName(member.Hierarchy))
                    + "%27%2C%27"
                    + MemberHelper.EscapeURLName(MemberHelper.EscapeURLName(member.Element));

                tuple.Add(dimJSON);
            }

            // Members are joined by the percent-encoded sequence quote, comma, space, quote.
            var mdxElements = String.Join("%27%2C%20%27", tuple.ToArray());

            Instance instance = null;
            try
            {
                instance = Instances.Current[activeFormula.Instance];
            }
            catch (Exception ex)
            {
                Error(ex, "Error connecting to TM1 server: {0}", activeFormula.Instance);
                return;
            }

            string formula = null;
            // A cell with status "cellisupdateable" uses the numeric trace function; every other
            // status uses the string trace function.
            if (activeCell.Status == "cellisupdateable")
            {
                formula = string.Format("{0}api/v1/Cubes('{1}')/tm1.TraceCellCalculation(Cells=['{2}'])", General().UrlInUse, MemberHelper.EscapeURLName(activeFormula.Cube), mdxElements);
            }
            else
            {
                formula = string.Format("{0}api/v1/Cubes('{1}')/tm1.TraceStringCellCalculation(Cells=['{2}'])", General().UrlInUse, MemberHelper.EscapeURLName(activeFormula.Cube), mdxElements);
            }

            // The address is opened in a browser window rather than fetched here.
            NotificationCentral().ShowBrowser("REST: Trace Rules", formula);
        }

        /// <summary>
        /// Returns null when the text does not start with Formula.DBR, when any evaluated parameter
        /// equals the ExcelErrorValue text or the connection error marker, or when building the
        /// formula throws, which is also logged.
        /// </summary>
        public static DBFormula GetDBFormulaFromExcelFormula(EXCEL.Application app, string formula, object value)
        {
            if (formula.StartsWith("=" + Formula.DBR, StringComparison.OrdinalIgnoreCase)
                    || formula.StartsWith(Formula.DBR, StringComparison.OrdinalIgnoreCase))
            {
                var type = FunctionType.DBR;
                // Text that starts with the equals sign gives DBR. Text that starts with
                // Formula.DBR without it gives DBH.
                if (formula.StartsWith("=" + Formula.DBR, StringComparison.OrdinalIgnoreCase))
                {
                    type = FunctionType.DBR;

                }
                else if (formula.StartsWith(Formula.DBR, StringComparison.OrdinalIgnoreCase))
                {
                    type = FunctionType.DBH;

                }

                // Parameters come back already evaluated, so the error check below sees cell
                // results rather than references.
                var parameters = FunctionHelper.ExtractFormulaParametersEvaluatedCache(app, formula);

                //Check for errors in formula
                foreach (string parameter in parameters)
                {
                    if (parameter == ExcelError.ExcelErrorValue.ToString() || parameter == FunctionHelper.ErrorConnect())
                    {
                        return null;
                    }
                }

                DBFormula dbFormula = null;
                try
                {
                    dbFormula = FunctionHelper.BuildDBFormula(type, parameters, value);
                }
                catch (Exception ex)
                {
                    Error(ex, "Error converting the expression: {0}", formula);
                }

                return dbFormula;
            }

            return null;
        }
    }
}
