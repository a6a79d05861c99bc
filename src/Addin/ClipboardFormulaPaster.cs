/*
 * Turns tab- and line-separated clipboard text into cube write-backs for the cube-read formula
 * cells under the current selection. PasteFromClipboard parses the clipboard into a grid and also
 * flattens it row by row. It then picks one of four layouts by comparing the shape of the
 * selection with the shape of the grid. Each layout walks its target cells and keeps only cells
 * whose formula starts with the DBR or DBRW name, building one write-back per cell from the
 * formula's arguments and its pasted value. The collected list is sent in one asynchronous batch,
 * after which the touched range is marked dirty and recalculated.
 */
using Pelbedex.TM1;
using Pelbedex.TM1.API;
using Pelbedex.TM1.DB;
using Pelbedex.TM1.UDF;
using ExcelDna.Integration;
using Localization;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Addin
{
    class ClipboardFormulaPaster
    {
        /// <summary>
        /// Sends every write-back in one call to the server instance named by the first entry, so
        /// the whole batch is expected to share that instance. It hands control back to its caller
        /// at the first await, and the caller queues its ForceRefresh to run once it has ended, so
        /// after the response. Any failure, in the call or in the recalculation, shows one error
        /// box and is logged with the batch size.
        /// </summary>
        private static async System.Threading.Tasks.Task WriteToDB(List<IDB> DBBatch)
        {
            try
            {
                if (DBBatch.Count == 0)
                {
                    return;
                }
                var response = await Instances.Current[DBBatch[0].Instance].BatchUpdateCubeCells<ResponseBody>(DBBatch);

                // A RefreshOnWriteback of 1 recalculates only the sheet and 2 runs the broader
                // Calculate command. Any other value leaves recalculation to the caller's
                // ForceRefresh.
                if (AddIn.config().RefreshOnWriteback == 1)
                {
                    Pelbedex.TM1.Commands.CalculateSheet();
                }
                else if (AddIn.config().RefreshOnWriteback == 2)
                {
                    Pelbedex.TM1.Commands.Calculate();
                }

            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(Messages.ERROR_UPDATING_CUBE_CELLS, Messages.WARNING, MessageBoxButton.OK, MessageBoxImage.Error);

                AddIn.Error(ex, $"Failed to write {DBBatch?.Count} DB formulas to TM1");
            }

        }
        /// <summary>
        /// Dirty marks every cell in the range as needing recalculation, so Worksheet.Calculate
        /// re-evaluates the cube formulas even though their arguments did not change. Selecting the
        /// range afterwards returns focus to the pasted area. Failures only log a warning, because
        /// the write has already been started.
        /// </summary>
        private static void ForceRefresh(Range range)
        {
            AddIn.Debug("Refreshing sheet.");

            try
            {
                range.Dirty();
                range.Worksheet.Calculate();
                range.Select();
            }
            catch (Exception ex)
            {
                AddIn.Warn(ex, "Unable to refresh range.");
            }
        }

        #region WriteToDB - Actions
        /// <summary>
        /// Entry point for the paste command. Empty clipboard text or an empty selection ends it
        /// with no change.
        /// </summary>
        public static void PasteFromClipboard()
        {
            var clipboardData = GetClipboardData();
            if (clipboardData == null)
            {
                return;
            }
            var clipboardMulti = DataMultiValue(clipboardData);

            var flattenedData = DataSingleValue(clipboardData);

            var app = ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application;
            var sheet = app.ActiveSheet as Worksheet;
            var range = app.ActiveWindow.RangeSelection;
            if (range.Count == 0)
            {
                return;
            }
            // dataColumn is the width of the first clipboard row only.
            var dataRow = clipboardData.Count;
            var dataColumn = clipboardData[0].Count;
            // Branch order matters. A whole-row selection with a one-row clipboard and a
            // whole-column selection with a one-column clipboard are checked first. Next, a
            // selection whose size is a whole multiple of the clipboard grid tiles the grid, which
            // includes the exact-size case. For example, a 4 by 6 selection and a 2 by 3 clipboard
            // repeat the grid twice each way. Any other shape pastes the grid once from the
            // selection's top-left cell.
            if (range.Columns.Count == sheet.Columns.Count && dataRow == 1)
            {
                WriteToDBToInvertedTableHorizontal(sheet, range, flattenedData, dataColumn);
            }
            else if (range.Rows.Count == sheet.Rows.Count && dataColumn == 1)
            {
                WriteToDBToInvertedTableVertical(sheet, range, flattenedData, dataRow);
            }
            else if (range.Rows.Count % dataRow == 0 && range.Columns.Count % dataColumn == 0)
            {
                WriteToDBRepeat(sheet, range, clipboardMulti, dataRow, dataColumn);
            }
            else if (range.Rows.Count != dataRow || range.Columns.Count != dataColumn)
            {
                WriteToDB(sheet, range, flattenedData, dataRow, dataColumn);
            }
            else
            {
                System.Windows.MessageBox.Show(Messages.UNABLE_TO_PASTE_RANGE, Messages.WARNING, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Splits the clipboard text on line breaks into rows and on tabs into cells, keeping empty
        /// cells so that positions line up with the grid.
        /// </summary>
        private static List<List<string>> GetClipboardData()
        {
            string clipboardText = System.Windows.Clipboard.GetText();

            if (string.IsNullOrEmpty(clipboardText)) { return null; }

            // Strip trailing new line
            if (clipboardText.EndsWith(Environment.NewLine))
            {
                // Spreadsheet copies end with one line break. Without removing it, the split would
                // yield an extra row holding a single empty cell, which would change the row count
                // used to choose the layout.
                clipboardText = clipboardText.Remove(clipboardText.Length - 2);
            }

            if (string.IsNullOrEmpty(clipboardText)) { return null; }

            List<string> rows = clipboardText.Split(new string[] { Environment.NewLine }, StringSplitOptions.None).ToList();
            List<List<string>> cbData = new List<List<string>>();
            foreach (string row in rows)
            {
                var cols = row.Split('\t').ToList();
                cbData.Add(cols);
            }
            if (cbData.Count == 0) { return null; }
            if (cbData[0].Count == 0) { return null; }
            for (int i = 0; i < cbData.Count; i++)
            {
                var listRow = cbData[i];
                for (int j = 0; j < listRow.Count; j++)
                {
                    var cell = listRow[j];
                    // A number wrapped in dollar signs becomes a formula of that number, so
                    // "$12.5$" becomes "=12.5". Wrapped text that doesn't parse as a double with
                    // the current culture, such as "$abc$", keeps its dollar signs.
                    if (cell.StartsWith("$") && cell.EndsWith("$"))
                    {
                        var cellValue = cell.Substring(1, cell.Length - 2);
                        double tempval;
                        if (double.TryParse(cellValue, out tempval))
                        {
                            listRow[j] = "=" + cellValue;
                        }
                    }
                }
            }

            return cbData;
        }

        /// <summary>
        /// Copies the jagged rows into a rectangular array sized by the row count and the first
        /// row's width. Every row must have at least that many cells, and extra cells in longer
        /// rows are left out.
        /// </summary>
        private static string[,] DataMultiValue(List<List<string>> clipboardData)
        {
            var rows = clipboardData.Count;
            var columns = clipboardData[0].Count;

            string[,] result = new string[rows, columns];

            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < columns; j++)
                {
                    result[i, j] = clipboardData[i][j];
                }
            }
            return result;
        }

        /// <summary>
        /// Flattens the rows in reading order, so a 2 by 2 grid of a, b / c, d gives a, b, c, d.
        /// The layouts use an index into this list to match a value to a cell.
        /// </summary>
        private static List<string> DataSingleValue(List<List<string>> clipboardData)
        {
            var listResult = new List<string>();

            foreach (var row in clipboardData)
            {
                listResult.AddRange(row);
            }
            return listResult;
        }

        /// <summary>
        /// Used for whole-row selections with a one-row clipboard; length is the clipboard's column
        /// count. Each selected row gets the same values, starting in column A wherever the
        /// selection starts, and the value index equals the column offset. With rows 5 and 6
        /// selected and a clipboard of 10 and 20, A5 and A6 get 10 while B5 and B6 get 20.
        /// </summary>
        private static void WriteToDBToInvertedTableHorizontal(Worksheet sheet, Range range, List<string> dataSingleValue, int length)
        {
            var DBBatch = new List<IDB>();

            for (int row = 0; row < range.Rows.Count; row++)
            {
                for (int column = 0; column < length; column++)
                {
                    Microsoft.Office.Interop.Excel.Range clickedRange = sheet.Cells[range.Row + row, column + 1];

                    if (clickedRange.HasFormula)
                    {
                        string formula = clickedRange.Formula;
                        // Only cells whose formula starts with the DBR or DBRW function name take
                        // part, and other cells and plain values are skipped. A DBR prefix maps to
                        // FunctionType.DBR and a DBRW prefix to FunctionType.DBH.
                        if (formula.StartsWith(Excel.DBR.Name(), StringComparison.OrdinalIgnoreCase) || formula.StartsWith(Excel.DBRW.Name(), StringComparison.OrdinalIgnoreCase))
                        {
                            FunctionType function = FunctionType.DBR;

                            if (formula.StartsWith(Excel.DBR.Name(), StringComparison.OrdinalIgnoreCase))
                            {
                                function = FunctionType.DBR;
                            }

                            else if (formula.StartsWith(Excel.DBRW.Name(), StringComparison.OrdinalIgnoreCase))
                            {
                                function = FunctionType.DBH;
                            }

                            // The formula's arguments are read through the application and then
                            // paired with the pasted value to form one write-back.
                            var parameters = FunctionHelper.ExtractFormulaParametersEvaluated(sheet.Application, formula);

                            // If building the write-back throws, that cell is left out and the
                            // rest of the batch still goes through.
                            try
                            {
                                var DBFormula = FunctionHelper.BuildDBFormula(function, parameters, dataSingleValue[column]);
                                DBBatch.Add(DBFormula);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }

            // The range is recalculated once the batch request has returned.
            WriteToDB(DBBatch).ContinueWith(t => ExcelAsyncUtil.QueueAsMacro(() => ForceRefresh(range)));
        }

        /// <summary>
        /// Used for whole-column selections with a one-column clipboard. Rows 1 through length of
        /// each selected column take the clipboard values top to bottom, and the value index equals
        /// the row offset. Selecting columns C and D with three lines copied writes to C1:C3 and
        /// D1:D3.
        /// </summary>
        private static void WriteToDBToInvertedTableVertical(Worksheet sheet, Range range, List<string> dataSingleValue, int length)
        {
            var DBBatch = new List<IDB>();

            for (int row = 0; row < length; row++)
            {
                for (int column = 0; column < range.Columns.Count; column++)
                {
                    Microsoft.Office.Interop.Excel.Range clickedRange = sheet.Cells[row + 1, range.Column + column];

                    if (clickedRange.HasFormula)
                    {
                        string formula = clickedRange.Formula;
                        if (formula.StartsWith(Excel.DBR.Name(), StringComparison.OrdinalIgnoreCase) || formula.StartsWith(Excel.DBRW.Name(), StringComparison.OrdinalIgnoreCase))
                        {
                            FunctionType function = FunctionType.DBR;

                            if (formula.StartsWith(Excel.DBR.Name(), StringComparison.OrdinalIgnoreCase))
                            {
                                function = FunctionType.DBR;
                            }

                            else if (formula.StartsWith(Excel.DBRW.Name(), StringComparison.OrdinalIgnoreCase))
                            {
                                function = FunctionType.DBH;
                            }

                            var parameters = FunctionHelper.ExtractFormulaParametersEvaluated(sheet.Application, formula);

                            try
                            {
                                var DBFormula = FunctionHelper.BuildDBFormula(function, parameters, dataSingleValue[row]);
                                DBBatch.Add(DBFormula);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }

            WriteToDB(DBBatch).ContinueWith(t => ExcelAsyncUtil.QueueAsMacro(() => ForceRefresh(range)));
        }

        /// <summary>
        /// Tiles the clipboard grid across a selection whose rows and columns are whole multiples
        /// of it. k and l restart at 0 at each block boundary, so cell (i, j) takes grid cell (i
        /// mod rows, j mod columns). With a one-row grid of a, b and a 2 by 4 selection, times_row
        /// and times_col are both 2 and the flattened values are a, b, a, b, a, b, a, b.
        /// </summary>
        private static void WriteToDBRepeat(Worksheet sheet, Range range, string[,] dataMultiValue, int rows, int columns)
        {
            var DBBatch = new List<IDB>();

            var times_row = range.Rows.Count / rows;
            var times_col = range.Columns.Count / columns;

            var dataSingleValue = new List<string>();
            var pasteMulti = new string[rows * times_row, columns * times_col];
            int k = 0;
            for (int i = 0; i < pasteMulti.GetLength(0); i++)
            {
                if (i % rows == 0)
                {
                    k = 0;
                }
                int l = 0;
                for (int j = 0; j < pasteMulti.GetLength(1); j++)
                {
                    if (j % columns == 0)
                    {
                        l = 0;
                    }
                    pasteMulti[i, j] = dataMultiValue[k, l];
                    dataSingleValue.Add(dataMultiValue[k, l]);
                    l++;
                }
                k++;
            }

            int counter = 0;

            // Enumerating the range visits its cells in row order, which matches the order of
            // dataSingleValue.
            foreach (Microsoft.Office.Interop.Excel.Range clickedRange in range)
            {
                if (clickedRange.HasFormula)
                {
                    string formula = clickedRange.Formula;
                    if (formula.StartsWith(Excel.DBR.Name(), StringComparison.OrdinalIgnoreCase) || formula.StartsWith(Excel.DBRW.Name(), StringComparison.OrdinalIgnoreCase))
                    {
                        FunctionType function = FunctionType.DBR;

                        if (formula.StartsWith(Excel.DBR.Name(), StringComparison.OrdinalIgnoreCase))
                        {
                            function = FunctionType.DBR;
                        }

                        else if (formula.StartsWith(Excel.DBRW.Name(), StringComparison.OrdinalIgnoreCase))
                        {
                            function = FunctionType.DBH;
                        }

                        var parameters = FunctionHelper.ExtractFormulaParametersEvaluated(sheet.Application, formula);

                        try
                        {
                            var DBFormula = FunctionHelper.BuildDBFormula(function, parameters, dataSingleValue[counter]);
                            DBBatch.Add(DBFormula);
                        }
                        catch
                        {
                        }
                    }
                }
                // counter advances for every cell, formula or not, so a skipped cell still uses up
                // its value and later cells stay aligned.
                counter++;
            }

            WriteToDB(DBBatch).ContinueWith(t => ExcelAsyncUtil.QueueAsMacro(() => ForceRefresh(range)));
        }

        /// <summary>
        /// Pastes the grid once over an area the size of the clipboard, starting at the selection's
        /// top-left cell, whatever the size of the selection. With a 2 by 3 clipboard and a
        /// selection starting at B4, the target is B4:D5.
        /// </summary>
        private static void WriteToDB(Worksheet sheet, Range range, List<string> dataSingleValue, int rows, int columns)
        {
            var DBBatch = new List<IDB>();
            var rangeRow = range.Row;
            var rangeCol = range.Column;
            Range clickedRanges = sheet.Range[sheet.Cells[rangeRow, rangeCol], sheet.Cells[rangeRow + rows - 1, rangeCol + columns - 1]];

            int counter = 0;
            foreach (Microsoft.Office.Interop.Excel.Range clickedRange in clickedRanges)
            {
                if (clickedRange.HasFormula)
                {
                    string formula = clickedRange.Formula;
                    if (formula.StartsWith(Excel.DBR.Name(), StringComparison.OrdinalIgnoreCase) || formula.StartsWith(Excel.DBRW.Name(), StringComparison.OrdinalIgnoreCase))
                    {
                        FunctionType function = FunctionType.DBR;

                        if (formula.StartsWith(Excel.DBR.Name(), StringComparison.OrdinalIgnoreCase))
                        {
                            function = FunctionType.DBR;
                        }

                        else if (formula.StartsWith(Excel.DBRW.Name(), StringComparison.OrdinalIgnoreCase))
                        {
                            function = FunctionType.DBH;
                        }

                        var parameters = FunctionHelper.ExtractFormulaParametersEvaluated(sheet.Application, formula);

                        try
                        {
                            var DBFormula = FunctionHelper.BuildDBFormula(function, parameters, dataSingleValue[counter]);
                            DBBatch.Add(DBFormula);
                        }
                        catch
                        {
                        }
                    }
                }
                counter++;
            }

            // The refresh covers the written area rather than the original selection.
            WriteToDB(DBBatch).ContinueWith(t => ExcelAsyncUtil.QueueAsMacro(() => ForceRefresh(clickedRanges)));
        }
        #endregion
    }
}
