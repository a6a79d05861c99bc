/*
 * Formats the worksheet blocks queued in pendingBlocks, after their report data has been written.
 * Each ViewState records where one view's block sits on the sheet, its cellset and its formatting
 * options. FormatReportSheet walks the queue in order and, for each block, copies or pastes
 * grouped formats and hides repeated row and column labels by giving them their cell's fill
 * colour. It then sets indent levels and number formats. Only after every block is handled does it
 * clear the queue and select the top-left cell, so the queue must be filled before the call.
 */
using Pelbedex.TM1.AF;
using Pelbedex.TM1.API;

using Microsoft.Office.Interop.Excel;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;

using Range = Microsoft.Office.Interop.Excel.Range;

namespace App.ButtonMigration
{

    internal partial class ActiveFormRenderer
    {

        public static Boolean FilterByFormula = false;

        #region Cached Elements

        public static Dictionary<string, Dictionary<string, Member>> MembersByDimension = new Dictionary<string, Dictionary<string, Member>>();

        public static Dictionary<string, Dictionary<string, ActiveFormElement[][, ]>> FormElements = new Dictionary<string, Dictionary<string, ActiveFormElement[][, ]>>();

        public static ConcurrentDictionary<string, ConcurrentQueue<MDXForm>> MdxFormQueues = new ConcurrentDictionary<string, ConcurrentQueue<MDXForm>>();

        public static ConcurrentDictionary<string, ConcurrentQueue<IRptItem>> RptItemQueues = new ConcurrentDictionary<string, ConcurrentQueue<IRptItem>>();

        public static Dictionary<string, List<IRptItem>> RptItemsBySheet = new Dictionary<string, List<IRptItem>>();

        public static Dictionary<string, TM1RptView> ReportViews = new Dictionary<string, TM1RptView>();

        /// <summary>
        /// Keys are compared ignoring case, so two keys that differ only in letter case share one
        /// cached cell.
        /// </summary>
        public static ConcurrentDictionary<string, Pelbedex.TM1.API.Cell> CellCache = new ConcurrentDictionary<string, Pelbedex.TM1.API.Cell>(StringComparer.OrdinalIgnoreCase);

        private static Dictionary<string, Range> rangeCache = new Dictionary<string, Range>();

        #endregion

        private static Dictionary<string, List<string>> formRegisteredFormNamesServerDic = new Dictionary<string, List<string>>();
        private static Dictionary<string, List<string>> columnLabelsByView = new Dictionary<string, List<string>>();
        private static Dictionary<string, List<string>> rowLabelsByView = new Dictionary<string, List<string>>();
        private static Dictionary<string, string> displayNames = new Dictionary<string, string>();
        private static List<string> pendingKeys = new List<string>();
        private static Dictionary<string, string> aliasMap = new Dictionary<string, string>();
        private static int retryAttempts = 0;
        private static int maxRetries = 2;
        private static String defaultLabel = Localization.Messages.aEw();
        /// <summary>
        /// Holds one ViewState per written view block; FormatReportSheet consumes all of them and
        /// empties the list at the end.
        /// </summary>
        private static List<ViewState> pendingBlocks = new List<ViewState>();

        /// <summary>
        /// Failures in format copying, column-label hiding, indents and number formats are logged
        /// per view and do not stop the loop. The row-label hiding and the indentFlags lookup are
        /// not wrapped, so an exception there leaves the method before pendingBlocks is cleared.
        /// </summary>
        private static void FormatReportSheet(Worksheet wsc)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();

            foreach (ViewState viewState in pendingBlocks)
            {
                Pelbedex.TM1.AddIn.Debug("Report invoke excel rows structures for report: " + viewState.viewName);
                int startRow = viewState.startRow;
                TM1RptView report = viewState.report;
                Boolean showTotals = viewState.showTotals;
                List<Boolean> indentFlags = viewState.indentFlags;
                Cellset cellset = viewState.cellsetData;
                string viewName = viewState.viewName;
                int rowDimensionCount = viewState.rowDimensionCount;
                int labelColumn = viewState.labelColumn;
                List<int> indentLevels = viewState.indentLevels;
                int totalsColumn = viewState.totalsColumn;
                List<Boolean> numberFormatFlags = viewState.numberFormatFlags;

                Range range = null;

                if (report.FmtColReference != null && report.FmtRangeReference != null)
                {
                    // The range is a single column spanning one sheet row per row-axis tuple; with
                    // startRow 5 and 10 tuples it covers rows 5 to 14.
                    range = wsc.Range[wsc.Cells[startRow, report.FmtColReference.ColumnFirst + 1], wsc.Cells[startRow + cellset.Axes[1].Tuples.Length - 1, report.FmtColReference.ColumnFirst + 1]];
                    // With totals on, CopyGroupedRanges also gets the data start column and the
                    // column-axis cardinality. Without totals, PasteGroupedFormats works from the
                    // row range alone.
                    if (showTotals)
                    {
                        try
                        {
                            CopyGroupedRanges(report.FmtColReference, report.FmtRangeReference, range, wsc, startRow, viewState.dataStartColumn, cellset.Axes[0].Cardinality);
                        }
                        catch (Exception ex)
                        {
                            Pelbedex.TM1.AddIn.Error(ex, "Error on Reports - Add format last Dimensions ", viewName);
                        }
                    }
                    else
                    {
                        try
                        {
                            PasteGroupedFormats(report.FmtColReference, report.FmtRangeReference, range, wsc, startRow);
                        }
                        catch (Exception ex)
                        {
                            Pelbedex.TM1.AddIn.Error(ex, "Error on Reports - Add format last Dimensions ", viewName);
                        }
                    }
                }

                // Only the row dimensions before the last are compared, so the last dimension's
                // labels are never hidden; with a single row dimension nothing is hidden.
                if (rowDimensionCount > 1)
                {
                    for (int dimension = 0; dimension < rowDimensionCount - 1; dimension++)
                    {
                        // Starting at 1 compares each tuple with the one above it, so the first
                        // row's labels always stay visible. For names A, A, B in dimension 0, only
                        // the label at startRow + 1 is hidden.
                        for (int tuple = 0 + 1; tuple < cellset.Axes[1].Tuples.Length; tuple++)
                        {
                            string currentName = cellset.Axes[1].Tuples[tuple].Members[dimension].Name;
                            string previousName = cellset.Axes[1].Tuples[tuple - 1].Members[dimension].Name;
                            if (currentName == previousName)
                            {
                                // The label for row dimension d sits in column labelColumn + d.
                                Range cell = wsc.Cells[startRow + tuple, labelColumn + dimension] as Range;
                                // Copying the fill colour to the font makes the text match its
                                // background, so the value stays in the cell but cannot be seen.
                                XlRgbColor fillColor = (XlRgbColor)cell.Interior.Color;
                                cell.Font.Color = fillColor;
                            }
                        }
                    }
                }

                try
                {
                    // Column headers are handled only with totals on and more than one column
                    // dimension. Dimension d's header is on row headerRow + d, and tuple j is in
                    // column dataStartColumn + j.
                    if (showTotals && (viewState.columnDimensionCount > 1))
                    {
                        for (int dimension = 0; dimension < viewState.columnDimensionCount - 1; dimension++)
                        {
                            for (int tuple = 0 + 1; tuple < cellset.Axes[0].Tuples.Length; tuple++)
                            {
                                string currentName = cellset.Axes[0].Tuples[tuple].Members[dimension].Name;
                                string previousName = cellset.Axes[0].Tuples[tuple - 1].Members[dimension].Name;
                                if (currentName == previousName)
                                {
                                    Range cell = wsc.Cells[viewState.headerRow + dimension, viewState.dataStartColumn + tuple] as Range;
                                    XlRgbColor fillColor = (XlRgbColor)cell.Interior.Color;
                                    cell.Font.Color = fillColor;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Pelbedex.TM1.AddIn.Error(ex, "Error on Reports - Add format last Columns ", viewName);
                }

                // indentLevels holds sheet column numbers. indentFlags must have at least as many
                // entries, because it is read by the same index outside the try.
                for (int index = 0; index < indentLevels.Count; index++)
                {
                    if (indentFlags[index] == true)
                    {
                        try
                        {
                            // The matrix from BuildIndentMatrix is assigned to the whole column in
                            // one call, so its shape has to match one entry per row-axis tuple.
                            int[,] indentMatrix = cellset.Axes[1].BuildIndentMatrix(index);
                            range = wsc.Range[wsc.Cells[startRow, indentLevels[index]], wsc.Cells[startRow + cellset.Axes[1].Tuples.Length - 1, indentLevels[index]]] as Range;
                            range.IndentLevel = indentMatrix;
                        }
                        catch (Exception ex)
                        {
                            Pelbedex.TM1.AddIn.Error(ex, "Error on Reports - Write Indents ", viewName);
                        }
                    }
                }

                // The number-format range spans every data row and runs from labelColumn to
                // totalsColumn.
                range = wsc.Range[wsc.Cells[startRow, labelColumn], wsc.Cells[startRow + cellset.Axes[1].Tuples.Length - 1, totalsColumn]] as Range;

                try
                {
                    // A single assignment writes a format for every cell of the block; its shape
                    // comes from BuildExpandedMatrix with numberFormatFlags.
                    range.NumberFormat = cellset.Axes[1].BuildExpandedMatrix(numberFormatFlags, false);
                }
                catch (Exception ex)
                {
                    Pelbedex.TM1.AddIn.Error(ex, "Error on Reports - Write number format ", viewName);
                }
            }

            // Clearing only after the loop means each queued block is formatted exactly once per
            // call, and the next write starts from an empty queue.
            pendingBlocks.Clear();

            // Excel's Select works only on the active sheet, so wsc is expected to be active here.
            Range firstCell = wsc.Range[wsc.Cells[1, 1], wsc.Cells[1, 1]] as Range;
            firstCell.Select();

            stopwatch.Stop();

            // The logged time covers every block formatted on this sheet.
            Pelbedex.TM1.AddIn.Debug("Report invoke excel rows structures for work sheet: " + wsc.Name + " " + stopwatch.ElapsedMilliseconds);
        }

        /// <summary>
        /// A snapshot of one view block's sheet positions, cellset and formatting flags, taken when
        /// the block is written. The properties are plain get/set wrappers with no validation.
        /// </summary>
        private class ViewState
        {
            private int startRow2;
            private TM1RptView report2;
            private bool showTotals2;
            private int dataStartColumn2;
            private int headerRow2;
            private List<bool> indentFlags2;
            private Cellset cellsetData2;
            private string viewName2;
            private int rowDimensionCount2;
            private int labelColumn2;
            private int columnDimensionCount2;
            private List<int> indentLevels2;
            private int totalsColumn2;
            private List<bool> numberFormatFlags2;

            /// <summary>
            /// First sheet row of the block's data; row-axis tuple i is on row startRow + i.
            /// </summary>
            public int startRow
            {
                get { return startRow2; }
                set { startRow2 = value; }
            }

            public TM1RptView report
            {
                get { return report2; }
                set { report2 = value; }
            }

            public bool showTotals
            {
                get { return showTotals2; }
                set { showTotals2 = value; }
            }

            /// <summary>
            /// Column of the first column-axis tuple; tuple j is in column dataStartColumn + j.
            /// </summary>
            public int dataStartColumn
            {
                get { return dataStartColumn2; }
                set { dataStartColumn2 = value; }
            }

            /// <summary>
            /// Row of the first column dimension's headers; further dimensions follow on the rows
            /// below.
            /// </summary>
            public int headerRow
            {
                get { return headerRow2; }
                set { headerRow2 = value; }
            }

            public List<bool> indentFlags
            {
                get { return indentFlags2; }
                set { indentFlags2 = value; }
            }

            public Cellset cellsetData
            {
                get { return cellsetData2; }
                set { cellsetData2 = value; }
            }

            public string viewName
            {
                get { return viewName2; }
                set { viewName2 = value; }
            }

            public int rowDimensionCount
            {
                get { return rowDimensionCount2; }
                set { rowDimensionCount2 = value; }
            }

            /// <summary>
            /// Column of the first row-dimension label; it is also the left edge of the
            /// number-format range.
            /// </summary>
            public int labelColumn
            {
                get { return labelColumn2; }
                set { labelColumn2 = value; }
            }

            public int columnDimensionCount
            {
                get { return columnDimensionCount2; }
                set { columnDimensionCount2 = value; }
            }

            /// <summary>
            /// Each entry is used as a sheet column number and is paired by index with indentFlags.
            /// </summary>
            public List<int> indentLevels
            {
                get { return indentLevels2; }
                set { indentLevels2 = value; }
            }

            /// <summary>
            /// Right edge of the range that receives number formats.
            /// </summary>
            public int totalsColumn
            {
                get { return totalsColumn2; }
                set { totalsColumn2 = value; }
            }

            /// <summary>
            /// Passed to BuildExpandedMatrix to build the block's number-format matrix.
            /// </summary>
            public List<bool> numberFormatFlags
            {
                get { return numberFormatFlags2; }
                set { numberFormatFlags2 = value; }
            }
        }

    }
}
