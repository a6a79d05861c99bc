/*
 * Runs drill-through expansions (DITO) on Excel sheets tied to TM1 pivots and reports. The
 * row/column entry point maps a clicked cell to a named range on the sheet, looks up the element
 * at that spot in the per-sheet, per-view grids held in dvn, and forwards it to one of two
 * overloads. Both overloads clear formatting on the target range, save its colors, turn off Excel
 * events and run the expansion. In a finally block they recalculate or restore automatic
 * calculation and re-enable events. The shared static state dvz, dwa, dwb and dvs is reset around
 * each run, and dvz and dwa are read afterwards to log what was expanded. A separate overload
 * copies formats from keyed source areas onto rows whose paste-column value matches the key.
 */
using ExcelDna.Integration;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using MSExcel = Microsoft.Office.Interop.Excel;
using Tm1Helper = Pelbedex.TM1.Helper;

namespace Pelbedex.TM1
{
    internal partial class DrillThroughHandler
    {
        /// <summary>
        /// Expands by dimension rather than by a clicked cell, passing no element and vertical
        /// orientation; failures are logged and swallowed.
        /// </summary>
        private static void DrillThroughDimesion(MSExcel.Worksheet worksheet, string dimension)
        {
            var sw = new Stopwatch();
            try
            {
                // The reset must come before the call, since the log below treats any entry in dvz
                // as proof that this run expanded something.
                dvz.Clear();
                dwa.Clear();
                dwb = 0;
                //Expand
                DrillThroughDimension(worksheet, dimension, null, false);

                if (dvz.Count > 0)
                    AddIn.Info("Dito was performed by worksheet that is collapsed: {0}, {1} - View/s: {2}", dimension, worksheet.Name, string.Join("\n", dwa.Select(kv => kv.Key + "=" + kv.Value).ToArray()));

                sw.Stop();
            }
            catch (Exception e)
            {
                AddIn.Error(e, "Dito Collapse By failed: {0} {1}", dimension, worksheet.Name);
            }
        }

        /// <summary>
        /// Takes a one-based row and column and returns true only when a named range covers the
        /// cell and the element there is Drillable, in which case the drill has already run;
        /// otherwise, including when the sheet has no entry in dvn, it returns false.
        /// </summary>
        public static bool DrillThrough(MSExcel.Worksheet worksheet, int row, int col)
        {
            if (dvn.ContainsKey(worksheet.Name))
            {
                string viewName = null;
                string rangeName = null;
                int beginRow = 0;
                int endRow = 0;
                int beginCol = 0;
                int endCol = 0;
                bool isHorizontal = true;
                bool isValue = false;
                int titleIndex = 0;

                // The first name whose range covers the cell wins. beginRow, endRow, beginCol and
                // endCol are overwritten for every candidate, so after a break they hold the
                // bounds of the matching range, which the lookups below rely on.
                foreach (MSExcel.Name n in worksheet.Names)
                {
                    var name = n.Name;
                    if (name.Contains(Constants.PIVOT_DITO_SUBSET_ROWS))
                    {
                        // Text from a fixed offset past the marker's position becomes the view
                        // name, used as the key into dvn.
                        var switchPoint = name.Substring(name.IndexOf(Constants.PIVOT_DITO_SUBSET_ROWS) + 13);

                        MSExcel.Range nameRange = worksheet.Range[name];

                        beginRow = nameRange.Row;
                        endRow = nameRange.Rows.Count + beginRow - 1;

                        // Subset-row ranges match on row only; beginCol keeps whatever an earlier
                        // name left, which the horizontal lookup below does not use.
                        if (row >= beginRow && row <= endRow)
                        {
                            viewName = switchPoint;
                            rangeName = name;
                            isHorizontal = true;
                            break;
                        }
                    }

                    if (name.Contains(Constants.PIVOT_DITO_DATA_RANGE))
                    {
                        var switchPoint = name.Substring(name.IndexOf(Constants.PIVOT_DITO_DATA_RANGE) + 15);

                        MSExcel.Range nameRange = worksheet.Range[name];

                        beginRow = nameRange.Row;
                        endRow = nameRange.Rows.Count + beginRow - 1;
                        beginCol = nameRange.Column;
                        endCol = nameRange.Columns.Count + beginCol - 1;

                        if (row >= beginRow && row <= endRow
                            && col >= beginCol && col <= endCol)
                        {
                            viewName = switchPoint;
                            rangeName = name;
                            // A hit in the data area is redirected to the matching subset-rows
                            // name; the four-argument overload converts it back to the data-range
                            // name to save colors.
                            rangeName = rangeName.Replace(Constants.PIVOT_DITO_DATA_RANGE, Constants.PIVOT_DITO_SUBSET_ROWS);
                            isHorizontal = false;
                            break;
                        }
                    }

                    // Report row and column ranges mark the hit as a value and record titleIndex,
                    // the offset of the cell inside the range along its axis.
                    if (name.Contains(Constants.PIVOT_REPORT_ROWS) || name.Contains(Constants.PIVOT_REPORT_COLS))
                    {
                        isHorizontal = false;
                        var switchPoint = name.Substring(name.IndexOf(Constants.PIVOT_REPORT_ROWS) + 14);
                        if (name.Contains(Constants.PIVOT_REPORT_COLS))
                        {
                            isHorizontal = true;
                            switchPoint = name.Substring(name.IndexOf(Constants.PIVOT_REPORT_COLS) + 11);
                        }

                        MSExcel.Range nameRange = worksheet.Range[name];

                        beginRow = nameRange.Row;
                        endRow = nameRange.Rows.Count + beginRow - 1;
                        beginCol = nameRange.Column;
                        endCol = nameRange.Columns.Count + beginCol - 1;

                        if (row >= beginRow && row <= endRow
                            && col >= beginCol && col <= endCol)
                        {
                            // Example: a cols range starting at column 3, clicked at column 7,
                            // gives titleIndex 4; a rows range starting at row 10, clicked at row
                            // 12, gives 2.
                            if (isHorizontal)
                                titleIndex = col - beginCol;
                            else
                                titleIndex = row - beginRow;
                            isValue = true;
                            viewName = switchPoint;
                            rangeName = name;
                            // The report-ranges counterpart becomes the range that is cleared,
                            // colored and recalculated.
                            if (name.Contains(Constants.PIVOT_REPORT_COLS)) rangeName = rangeName.Replace(Constants.PIVOT_REPORT_COLS, Constants.PIVOT_REPORT_RANGES);
                            else rangeName = rangeName.Replace(Constants.PIVOT_REPORT_ROWS, Constants.PIVOT_REPORT_RANGES);

                            break;
                        }
                    }
                }//end foreach

                // viewName stays null when no name covered the cell, so the method falls through
                // to false.
                if (!string.IsNullOrEmpty(viewName))
                {
                    // Report hits with a valid TM1 connection use the overload taking titleIndex.
                    // Index 0 of the view's entry holds vertical elements and index 1 horizontal
                    // ones.
                    if (isValue && AddIn.TM1Connection.IsValid)
                    {
                        if (!isHorizontal)
                        {
                            // The vertical grid is indexed relative to the range's top-left
                            // corner; the horizontal grid uses the row offset but the absolute
                            // sheet column.
                            if (dvn[worksheet.Name][viewName][0][row - beginRow, col - beginCol].Drillable)
                            {
                                // The clicked sheet position is stored on the element before the
                                // call.
                                dvn[worksheet.Name][viewName][0][row - beginRow, col - beginCol].CellRow = row;
                                dvn[worksheet.Name][viewName][0][row - beginRow, col - beginCol].CellColumn = col;

                                DrillThrough(worksheet, rangeName, dvn[worksheet.Name][viewName][0][row - beginRow, col - beginCol], isHorizontal, titleIndex);
                                return true;
                            }
                        }
                        else
                        {
                            if (dvn[worksheet.Name][viewName][1][row - beginRow, col].Drillable)
                            {
                                dvn[worksheet.Name][viewName][1][row - beginRow, col].CellRow = row;
                                dvn[worksheet.Name][viewName][1][row - beginRow, col].CellColumn = col;
                                DrillThrough(worksheet, rangeName, dvn[worksheet.Name][viewName][1][row - beginRow, col], isHorizontal, titleIndex);

                                return true;
                            }
                        }
                    }

                    // This is the fallback for subset and data hits, and for report hits without a
                    // valid connection. A non-Drillable element runs nothing and yields false.
                    if (!isHorizontal)
                    {
                        if (dvn[worksheet.Name][viewName][0][row - beginRow, col - beginCol].Drillable)
                        {
                            dvn[worksheet.Name][viewName][0][row - beginRow, col - beginCol].RptRowID = row;

                            DrillThrough(worksheet, rangeName, dvn[worksheet.Name][viewName][0][row - beginRow, col - beginCol], isHorizontal);
                            return true;
                        }
                    }
                    else
                    {
                        if (dvn[worksheet.Name][viewName][1][row - beginRow, col].Drillable)
                        {
                            // Horizontal elements get the range's first row as RptRowID, while
                            // vertical ones get the clicked row.
                            dvn[worksheet.Name][viewName][1][row - beginRow, col].RptRowID = beginRow;

                            DrillThrough(worksheet, rangeName, dvn[worksheet.Name][viewName][1][row - beginRow, col], isHorizontal);
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Runs a titled drill and delegates to the overload taking a flag and titleIndex. A
        /// missing range is only logged at debug level, and the drill still proceeds.
        /// </summary>
        public static void DrillThrough(MSExcel.Worksheet worksheet, string range, AF.ActiveFormElement selectedView, bool expandHorizontal, int titleIndex)
        {
            var application = ExcelDnaUtil.Application as MSExcel.Application;
            // This is captured before any work so the finally block can tell whether the workbook
            // was in manual mode.
            var calculation = application.Calculation;

            dvs.Clear();

            try
            {
                MSExcel.Range expandHitel = worksheet.Range[range];
                ClearAllCellsFormat(expandHitel);

                SaveCellColor(expandHitel);
            }
            catch
            {
                AddIn.Debug("Unable to find range on sheet: {0}", range);
            }

            // Events stay off while cells are rewritten; the finally block re-enables them after
            // the return or an exception.
            Tm1Helper.DisableExcelEvents(application);

            try
            {
                DrillThrough(worksheet, range, true, selectedView, expandHorizontal, titleIndex);

                return;

            }
            catch (Exception e)
            {
                AddIn.Error(e, "Dito failed");
            }
            finally
            {
                // In manual mode only this range is marked dirty and the sheet recalculated,
                // leaving the mode as it was; in any other mode calculation is set to automatic.
                if (calculation == MSExcel.XlCalculation.xlCalculationManual)
                {
                    try
                    {
                        worksheet.Range[range].Dirty();
                        worksheet.Calculate();
                    }
                    catch (Exception e)
                    {
                        AddIn.Error(e, "Unable to calculate range: {0}", range);
                    }
                }
                else
                {
                    application.Calculation = MSExcel.XlCalculation.xlCalculationAutomatic;
                }

                Tm1Helper.EnableExcelEvents(application, true);
            }
        }

        /// <summary>
        /// Runs an element drill along one axis. Unlike the titled overload it resets dvz, dwa and
        /// dwb, calls DrillThroughDimension, rebuilds sheet outlines and logs elapsed time.
        /// </summary>
        private static void DrillThrough(MSExcel.Worksheet worksheet, string range, AF.ActiveFormElement tm1Cell, bool expandHorizontal)
        {
            var sw = new Stopwatch();
            sw.Start();
            
            dvs.Clear();

            var application = ExcelDnaUtil.Application as MSExcel.Application;
            var calculation = application.Calculation;

            try
            {
                MSExcel.Range expandHitel = worksheet.Range[range];
                ClearAllCellsFormat(expandHitel);
            }
            catch
            {
                AddIn.Debug("Unable to find range on sheet: {0}", range);
            }

            var ditoRange = Constants.EMPTY;
            try
            {
                // A subset-rows name becomes its data-range name. If no such range exists, the
                // lookup throws, is logged, and the drill continues without saving colors.
                ditoRange = range.Replace(Constants.PIVOT_DITO_SUBSET_ROWS, Constants.PIVOT_DITO_DATA_RANGE);
                var ditoDataRange = worksheet.Range[ditoRange];
                SaveCellColor(ditoDataRange);
            }
            catch
            {
                AddIn.Debug("Unable to find DITO rows/cols range on sheet: {0}", ditoRange);
            }

            try
            {
                Tm1Helper.DisableExcelEvents(application);
                
                dvz.Clear();
                dwa.Clear();
                dwb = 0;

                // The dvz and dwa entries filled by this call decide whether the expansion gets
                // logged.
                DrillThroughDimension(worksheet, range, tm1Cell, expandHorizontal);

                //Was dito performed
                if (dvz.Count > 0)
                    AddIn.Info("Dito has been performed on: \n{0}\nSheet:{1}\nView/s:{2}", range
                        , worksheet.Name, string.Join("\n", dwa.Select(kv => kv.Key + "=" + kv.Value).ToArray()));

                return;

            }
            catch (Exception e)
            {
                AddIn.Error(e, "Dito failed");
            }
            finally
            {
                if (calculation == MSExcel.XlCalculation.xlCalculationManual)
                {
                    try
                    {
                        worksheet.Range[range].Dirty();
                        worksheet.Calculate();
                    }
                    catch (Exception e)
                    {
                        AddIn.Error(e, "Unable to calculate range: {0}", range);
                    }
                }
                else
                {
                    application.Calculation = MSExcel.XlCalculation.xlCalculationAutomatic;
                }

                // Outlines are set after recalculation and before events return, on every path
                // including failure.
                SetOutlineForRange(worksheet);

                Tm1Helper.EnableExcelEvents(application, true);

                // Clearing dvs both before and after keeps no state from this drill for the next.
                dvs.Clear();

                sw.Stop();

                AddIn.Info($"DITO Elapsed Time {sw.ElapsedMilliseconds}ms");
            }
        }
        
        /// <summary>
        /// Copies cell formats from keyed source areas onto pasted rows. GetColumnValuesToExpand
        /// maps key text to a source range, and each cell of ditoPasteRange whose value matches a
        /// key marks one row to format. Rows are grouped per key so each key needs one copy and
        /// paste.
        /// </summary>
        private static void DrillThrough(ExcelReference areaRange, ExcelReference dataRange, MSExcel.Range ditoPasteRange, MSExcel.Worksheet worksheet, int col)
        {
            var watch = new Stopwatch();
            
            AddIn.Debug("Key-ing Expansion DITO Areas...");

            // ExcelReference columns are zero-based while Cells is one-based, hence the +1; for
            // example, ColumnFirst 2 becomes column 3.
            var colStart = dataRange.ColumnFirst + 1;
            var colEnd = dataRange.ColumnLast + 1;

            var areaAddresses = GetColumnValuesToExpand(worksheet, areaRange, dataRange);
            // A null map means nothing to expand, and the method exits before touching the
            // clipboard.
            if (areaAddresses == null) return;

            var excel = ExcelDnaUtil.Application as MSExcel.Application;
            AddIn.Debug("Expanding DITO pasted Area(s) Found...");

            watch.Start();
            var expansionsToRunOn = new Dictionary<string, MSExcel.Range>();
            var addressRows = new Dictionary<string, List<int>>();
            for (int i = 0; i < ditoPasteRange.Count; i++)
            {
                // Item is one-based, so i + 1 walks the paste cells in order while i serves as the
                // row offset.
                MSExcel.Range range = (MSExcel.Range)ditoPasteRange.Item[i + 1];

                string key = Convert.ToString(range.Value2);
                if (areaAddresses.ContainsKey(key))
                {
                    // The col argument is used as the first worksheet row: cell i maps to row col
                    // + i across the data columns. For example, col 20 and i 3 give row 23.
                    var c1 = worksheet.Cells[col + i, colStart];
                    var c2 = worksheet.Cells[col + i, colEnd];
                    MSExcel.Range c3 = worksheet.Range[c1, c2];

                    // The first row for a key starts its target range, and later rows are merged
                    // with Union so one paste covers them all.
                    if (!expansionsToRunOn.ContainsKey(key))
                    {
                        addressRows.Add(key, new List<int>());
                        addressRows[key].Add(col + i);
                        expansionsToRunOn[key] = c3;
                    }
                    else
                    {
                        addressRows[key].Add(col + i);
                        expansionsToRunOn[key] = excel.Union(expansionsToRunOn[key], c3);
                    }
                }
            }
            watch.Stop();
            AddIn.Debug("Indexed (millisec): {0}", watch.ElapsedMilliseconds);
            watch.Restart();

            AddIn.Debug("Pasting Expansion DITOs for this Expansion...");
            foreach (var key in expansionsToRunOn)
            {
                AddIn.Debug("Expansion dito: {0}", key.Key);
                AddIn.Debug("Expanded Address DITOs: {0}", key.Value.Address[Type.Missing, Type.Missing, MSExcel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing]);

                // Copy goes through the clipboard and PasteSpecial applies only formats, so values
                // in the target rows stay as they are.
                areaAddresses[key.Key].Copy(Type.Missing);

                MSExcel.Range expandDiat = key.Value;
                expandDiat.PasteSpecial(MSExcel.XlPasteType.xlPasteFormats, MSExcel.XlPasteSpecialOperation.xlPasteSpecialOperationNone, false, false);
            }

            watch.Stop();
            AddIn.Debug("Done Pasting(sec): {0}", watch.ElapsedMilliseconds);
        }
    }
}
