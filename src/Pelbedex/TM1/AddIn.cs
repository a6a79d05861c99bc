/*
 * Gathers the selected cell's formula parameters and details on the calling thread, then opens an
 * audit window or an editor window on a new STA background thread. It also resolves referenced
 * cells that hold define-calc formulas and reads the selection's numeric value. CellAudit depends
 * on the shared static _selectedCell, which must be set before it is called. The lambda captures
 * the parameter lists and the address, which are built before the thread starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using NLog;
using RestSharp;
using Application = Microsoft.Office.Interop.Excel.Application;
using Match = System.Text.RegularExpressions.Match;
using Pelbedex.TM1.Actions;
using Pelbedex.TM1.DB;
using Pelbedex.TM1.UI;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Exception = System.Exception;
using ListBox = System.Windows.Controls.ListBox;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using RadioButton = System.Windows.Controls.RadioButton;
using Range = Microsoft.Office.Interop.Excel.Range;
using ExcelDna.Integration;
using ExcelDna.Integration.Rtd;
using Binding = System.Windows.Data.Binding;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;

namespace Pelbedex.TM1
{
    public partial class AddIn : IExcelAddIn
    {
        /// <summary>
        /// The cell's formula decides the branch: an audit dialog formula opens MainWindow, and any
        /// other formula opens Editor.
        /// </summary>
        public static void CellAudit()

        {

            bool CellAuditDialogOpen = false;

            List < string > cellAudittParameters = new List<string>();

            List < string > editorParameters = new List<string>();

            Dictionary<string, CellAuditQuery.DefineCalcAudit> defineCalcSources = null;



            // When this is false, the parameter lists stay empty and only the Editor branch runs.
            CellAuditDialogOpen = CellAuditDialog.IsOfType(_selectedCell.Formula);

            if (CellAuditDialogOpen)

            {

                Microsoft.Office.Interop.Excel.Application xlApp = ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application;

                editorParameters = FunctionHelper.ExtractFormulaParameters(xlApp, _selectedCell.Formula);

                // The audit window reads fixed positions from this list: index 8 is the MDX text,
                // and 10 to 13 are the start time, end time, duration and PID.
                cellAudittParameters = FunctionHelper.ExtractFormulaParameters(_selectedCell.Formula);

                if (CellAuditQuery.IsOfType(_selectedCell.Formula))

                {

                    // This runs only for audit query formulas, and its result map is keyed by the
                    // parameter text that named each reference.
                    defineCalcSources = FindDefineCalcSources(xlApp, cellAudittParameters);

                }

            }



            // The last true argument makes the address external, so it carries the workbook and
            // sheet as well as a relative A1 reference.
            string address = _selectedCell.Address[false, false, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, true, null];

            string formula = _selectedCell.Formula;

            string value = Convert.ToString(_selectedCell.Text);

            int row = _selectedCell.Row;

            int column = _selectedCell.Column;

            string worksheet = _selectedCell.Worksheet.Name;

            string book = ((Microsoft.Office.Interop.Excel.Workbook)_selectedCell.Worksheet.Parent).Name;



            // WPF windows need an STA thread. Because it is a background thread, an open window
            // does not keep the process alive.
            Thread oThread = new Thread(new ThreadStart(() =>

            {

                // Create and show the Window

                System.Windows.Window tempWindow = new System.Windows.Window();

                if (CellAuditDialogOpen)

                {

                    var mainWindow = new MainWindow(tempWindow);

                    // This uses the formula captured on the calling thread; MDX at index 8 requires
                    // at least nine parameters.
                    if (CellAuditQuery.IsOfType(formula) && cellAudittParameters.Count > 8)

                    {

                        mainWindow.WindowTitle = "Cell Audit";

                        mainWindow.MDXContent.Text = MDXHelper.CleanupMDX((cellAudittParameters[8]));

                        // Trailing parameters are optional, so each index is guarded by Count.
                        // startTime is enabled whenever an eleventh parameter exists, even if it
                        // is blank.
                        if (cellAudittParameters.Count > 10)

                        {

                            if (!string.IsNullOrWhiteSpace(cellAudittParameters[10]))

                            { mainWindow.titleStartTime.Text = cellAudittParameters[10]; }

                            mainWindow.startTime._enabled = true;



                        }

                        if (cellAudittParameters.Count > 11)

                        { if(cellAudittParameters[11]!="" )

                            mainWindow.titleEndTime.Text = cellAudittParameters[11]; }



                        if (cellAudittParameters.Count > 12)

                        {

                            mainWindow.titleDuration.Text = cellAudittParameters[12];

                        }

                        if (cellAudittParameters.Count > 13)

                        {

                            if(cellAudittParameters[13]!="")

                            mainWindow.titlePID.Text = cellAudittParameters[13];

                        }





                    }

                    // ShowDialog blocks this thread until the user closes the window, and only
                    // then is tempWindow closed.
                    mainWindow.ShowDialog();

                }

                else
                {
                    Editor editorWindow = new Editor(CellQueryData, address, tempWindow);
                    _ = editorWindow.ShowDialog();
                }

                tempWindow.Close();

            }));



            // Set the apartment state

            oThread.SetApartmentState(ApartmentState.STA);

            // Make the thread a background thread

            oThread.IsBackground = true;

            // Start the thread

            oThread.Start();





        }

        /// <summary>
        /// Index 0 is skipped, so only parameters from index 1 onward are tried as cell references.
        /// For example, with ["X", "Sheet1!B2", "sheet1!b2"], B2 is examined once, because the keys
        /// compare case-insensitively.
        /// </summary>
        public static Dictionary<string, CellAuditQuery.DefineCalcAudit> FindDefineCalcSources(
            Microsoft.Office.Interop.Excel.Application app,
            List<string> parameters)
        {
            var result = new Dictionary<string, CellAuditQuery.DefineCalcAudit>(
                StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < parameters.Count; i++)
            {
                string refStr = parameters[i].Trim();
                // Blanks, Excel error values that start with '#', and references already resolved
                // are passed over.
                if (string.IsNullOrEmpty(refStr) || refStr.StartsWith("#") || result.ContainsKey(refStr))
                    continue;
                try
                {
                    // Evaluate turns reference text into a Range. Results that are not ranges,
                    // such as numbers or strings, become null through the as cast.
                    var range = app.Evaluate(refStr) as Range;
                    // Only a single cell that holds a formula can be a define-calc source.
                    if (range == null || range.Count != 1 || !Convert.ToBoolean(range.HasFormula))
                        continue;
                    string formula = Convert.ToString(range.Formula);
                    if (!CellAuditQuery.IsDefineCalcFormula(formula))
                        continue;
                    var audit = CellAuditQuery.AnalyseDefineCalc(FunctionHelper.ExtractFormulaParametersEvaluated(app, formula));
                    // Without the external flag, the address is short, such as "B2".
                    audit.SourceAddress = range.Address[false, false, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, false, null];
                    result[refStr] = audit;
                }
                catch (Exception ex)
                {
                    // A failure on one reference is logged and that reference is skipped, while
                    // the loop goes on with the rest.
                    Debug(ex, "Error walking DEFINECALC ref: {0}", parameters[i]);
                }
            }
            return result;
        }

        /// <summary>
        /// This returns null unless exactly one cell is selected and its Value2 is a double. Text,
        /// empty cells, booleans and errors all give null. CountLarge is used because Count can
        /// overflow on very large selections.
        /// </summary>
        private static double? GetSelectedNumericValue()
        {
            double? fVal;
            try
            {
                Microsoft.Office.Interop.Excel.Range selection = ((Microsoft.Office.Interop.Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application).Selection as Microsoft.Office.Interop.Excel.Range;

                // No cell references

                if (selection == null || Convert.ToInt64(selection.CountLarge) != 1) 
                    return null; 

                object v = selection.Value2;
                // Value2 returns numbers and dates as double, so a date cell also yields its
                // serial number.
                fVal = v is double d ? (double?)d : null;
            }
            catch (Exception ex)
            {
                Debug(ex, "");
                fVal = null;
            }

            return fVal;
        }

    }
}
