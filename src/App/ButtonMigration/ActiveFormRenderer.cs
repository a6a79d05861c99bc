/*
 * Clears and rebuilds the report areas of one worksheet, which are found through the sheet's
 * names. RefreshSheet walks those names. PREPAREME areas lose their lower rows, DELETECOLUMNS
 * areas lose their extra columns, and TM1REFRESH areas lose both. After clearing, the sheet is
 * recalculated, then PREPAREME areas are drilled and TM1REFRESH areas are rendered, in that order.
 * The static IsRefreshing flag stays true for the pass, and events stay off until the calculation
 * mode and the formatting are restored.
 */
using ExcelDna.Integration;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using C = Pelbedex.TM1.AddIn;
using H = Pelbedex.TM1.Helper;

namespace App.ButtonMigration
{
    internal partial class ActiveFormRenderer
    {
        /// <summary>
        /// Static, so it is shared by all callers; RefreshSheet sets it for the length of one pass.
        /// </summary>
        private static bool isRefreshing = false;

        private static bool isCalculating = false;

        #region Utils

        public static bool IsRefreshing
        {
            get { return isRefreshing; }
            set { isRefreshing = value; }
        }

        public static bool IsCalculating
        {
            get { return isCalculating; }
            set { isCalculating = value; }
        }

        #endregion
        #region PrepareData

        /// <summary>
        /// Keeps only the first row of the area. Conditional formats of the whole area are removed,
        /// then the sheet rows below the first are deleted in full. For A1:C4, rows 2 to 4 go.
        /// Errors are passed to Warn and not rethrown, so one bad area does not stop the refresh.
        /// </summary>
        public static void ClearFormatsAndRowsBelow(Microsoft.Office.Interop.Excel.Range h)
        {
            try
            {
                h.FormatConditions.Delete();
                if (h.Rows.Count > 1)
                {
                    h.Offset[1].Resize[h.Rows.Count - 1].EntireRow.Delete();
                }
            }
            catch (Exception h2)
            {
                Pelbedex.TM1.AddIn.Warn(h2, "PrepareData: DELETEROWS");
            }
        }

        /// <summary>
        /// Keeps only the first column. For A1:D5, the block B1:D6 (one row taller than the area)
        /// is deleted and the cells to its right shift left. A one-column area is left untouched.
        /// </summary>
        public static void DeleteColumnsRight(Microsoft.Office.Interop.Excel.Range h)
        {
            try
            {
                if (h.Columns.Count > 1)
                {
                    h.Offset[0, 1].Resize[h.Rows.Count + 1, h.Columns.Count - 1].Delete(Microsoft.Office.Interop.Excel.XlDeleteShiftDirection.xlShiftToLeft);
                }
            }
            catch (Exception h2)
            {
                Pelbedex.TM1.AddIn.Warn(h2, "PrepareData: DELETECOLS");
            }
        }

        /// <summary>
        /// Scans the first row for a formula containing i, ignoring case.
        /// </summary>
        public static bool ContainsFormulaText(Microsoft.Office.Interop.Excel.Range h, string i)
        {
            var flag = false;
            for (var j = 1; j <= h.Columns.Count; j++)
            {
                // Dynamic, so HasFormula and Formula are late-bound calls; Formula is read only
                // when HasFormula is true.
                dynamic val = h[1, j];
                if (val.HasFormula && val.Formula.IndexOf(i, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    flag = true;
                    break;
                }
                // The match test runs before this check, so column 21 is still inspected; matches
                // further right are never found.
                if (j > 20)
                {
                    break;
                }
            }
            return flag;
        }
        #endregion
        #region Left Events

        public static void RefreshSheet(Microsoft.Office.Interop.Excel.Worksheet h)
        {
            Microsoft.Office.Interop.Excel.Application val = ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application;
            // Saved before anything changes, so that it can be put back at the end.
            Microsoft.Office.Interop.Excel.XlCalculation calculation = val.Calculation;
            var flag = false;
            H.DisableExcelEvents(val);
            IsRefreshing = true;
            var val2 = Stopwatch.StartNew();
            try
            {
                C.Debug("Left Events: {0}", h.Name);
                // Queues from an earlier pass are dropped, so only this sheet's areas are handled.
                RptItemQueues.Clear();
                RptItemsBySheet.Clear();
                ReportViews.Clear();
                var list = new List<string>();
                var list2 = new List<string>();
                foreach (Microsoft.Office.Interop.Excel.Name item in h.Names)
                {
                    var name = item.Name;
                    if (name.Contains("PREPAREME"))
                    {
                        // Cuts the name from the marker onward, so a sheet-scoped
                        // Sheet1!PREPAREME_A becomes PREPAREME_A, which is then resolved on h.
                        var text = name.Substring(name.IndexOf("PREPAREME"));
                        try
                        {
                            Microsoft.Office.Interop.Excel.Range range = h.Range[text];
                            // When FilterByFormula is on, an area whose first row has no formula
                            // mentioning PREPAREME is neither cleared nor drilled.
                            if (FilterByFormula && !ContainsFormulaText(range, "PREPAREME"))
                            {
                                continue;
                            }
                            list.Add(name);
                            ClearFormatsAndRowsBelow(range);
                        }
                        catch
                        {
                            C.Debug("PrepareData: PREPAREME -> {0}", text);
                        }
                    }
                    // Not an else: a name that contains several markers is handled once for each
                    // of them.
                    if (name.Contains("DELETECOLUMNS"))
                    {
                        var text2 = name.Substring(name.IndexOf("DELETECOLUMNS"));
                        try
                        {
                            DeleteColumnsRight(h.Range[text2]);
                        }
                        catch
                        {
                            C.Debug("PrepareData: DELETECOLUMNS -> {0}", text2);
                        }
                    }
                    // Only plain TM1REFRESH names go on; the OBJECT, FORM and LINK variants are
                    // skipped.
                    if (!name.Contains("TM1REFRESH") || name.Contains("TM1REFRESHOBJECT") || name.Contains("TM1REFRESHFORM") || name.Contains("TM1REFRESHLINK"))
                    {
                        continue;
                    }
                    var text3 = name.Substring(name.IndexOf("TM1REFRESH"));
                    try
                    {
                        // Added before the range lookup, so the name stays queued for rendering
                        // even if the lookup or the clearing fails.
                        list2.Add(name);
                        Microsoft.Office.Interop.Excel.Range range = h.Range[text3];
                        ClearFormatsAndRowsBelow(range);
                        DeleteColumnsRight(range);
                    }
                    catch
                    {
                        C.Debug("PrepareData: PREPAREME -> {0}", text3);
                    }
                }
                C.Debug("Workbook {0}. No Prepare Names {1} ", h.Name, list.Count);
                if (list.Count > 0 || list2.Count > 0)
                {
                    flag = true;
                    MdxFormQueues.Clear();
                    val.Cursor = Microsoft.Office.Interop.Excel.XlMousePointer.xlWait;
                    pendingBlocks.Clear();
                    CellCache.Clear();
                    // Dirty marks every used cell, so Calculate recomputes the whole cleared sheet
                    // even when calculation is manual.
                    h.UsedRange.Dirty();
                    h.Calculate();
                }
                if (list.Count > 0)
                {
                    foreach (var item2 in list)
                    {
                        DrillSheet(h, item2);
                    }
                    // The busy cursor is reset only when calculation has finished.
                    if (val.CalculationState == Microsoft.Office.Interop.Excel.XlCalculationState.xlDone)
                    {
                        val.Cursor = Microsoft.Office.Interop.Excel.XlMousePointer.xlDefault;
                    }
                }
                if (list2.Count > 0 && Pelbedex.TM1.AddIn.bgr.IsValid)
                {
                    foreach (var item3 in list2)
                    {
                        RenderActiveForm(h, item3, false, (Pelbedex.TM1.AF.ActiveFormElement)null, false, 0);
                    }
                }
                if (list.Count == 0 && list2.Count > 0)
                {
                    val.Cursor = Microsoft.Office.Interop.Excel.XlMousePointer.xlDefault;
                }
            }
            catch (Exception h2)
            {
                Pelbedex.TM1.AddIn.Error(h2, "LeftEvent: {0}", h.Name);
            }
            // Also reached after an exception above, because the catch does not rethrow.
            IsRefreshing = false;
            // A manual mode is kept, but the sheet is recalculated once; automatic is set again
            // explicitly.
            if (calculation != Microsoft.Office.Interop.Excel.XlCalculation.xlCalculationAutomatic)
            {
                C.Debug("Workbook: ReSet Calculation {0}", h.Name);
                h.UsedRange.Dirty();
                h.Calculate();
            }
            else
            {
                C.Debug("Workbook: ReSet Calculation AUTO {0}", h.Name);
                val.Calculation = Microsoft.Office.Interop.Excel.XlCalculation.xlCalculationAutomatic;
            }
            C.Debug("Workbook Event End {0}", h.Name);
            if (flag)
            {
                FormatReportSheet(h);
            }
            // Events are re-enabled only after FormatReportSheet has run.
            H.EnableExcelEvents(val, true);
            val2.Stop();
            C.Info("Left Event Duration: {0} - {1}", h.Name, val2.ElapsedMilliseconds);
        }

        #endregion
    }
}
