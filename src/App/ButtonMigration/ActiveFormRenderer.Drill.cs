/*
 * Handles a click inside a rendered report. TryDrillAtCell scans the sheet's defined names for the
 * tagged zone that holds the clicked cell, picks the matching ActiveFormElement from FormElements,
 * and passes it to DrillToElement or DrillInPlace. Both clear the old output around the zone, turn
 * off Excel events, call RenderActiveForm, and then restore calculation and events in a finally
 * block. DrillSheet and DrillInPlace reset the shared pendingKeys, aliasMap and retryAttempts
 * before rendering, and warn afterwards if any keys are still pending. PasteGroupedFormats copies
 * each row group's formats onto every result row whose title matches, with one paste per title.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Pelbedex.TM1;
using Pelbedex.TM1.AF;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;

namespace App.ButtonMigration
{
    internal partial class ActiveFormRenderer
    {
        /// <summary>
        /// Refreshes a whole zone without a selected element. The shared retry state is reset first
        /// so entries from an earlier render are not reported again. Any key left in pendingKeys
        /// after rendering triggers a warning built from the aliasMap values.
        /// </summary>
        private static void DrillSheet(Worksheet worksheet, string inputAddressReference)
        {
            var stopwatch = new Stopwatch();
            try
            {
                pendingKeys.Clear();
                aliasMap.Clear();
                retryAttempts = 0;
                RenderActiveForm(worksheet, inputAddressReference, null, false);

                if (pendingKeys.Count > 0)
                {
                    AddIn.Warn("Some drillthrough reports could not be refreshed because TM1 reported the following errors:\r\n{2}",
                        inputAddressReference, worksheet.Name, string.Join("\r\n", aliasMap.Select(kv => kv.Value)));
                }

                stopwatch.Stop();
            }
            catch (Exception e)
            {
                // The exception is logged with the area and sheet names and does not reach the
                // caller.
                AddIn.Error(e, "Error while calculating drillthrough reports for area {0} on worksheet {1}..", inputAddressReference, worksheet.Name);
            }
        }

        /// <summary>
        /// Maps a clicked cell to a form element and starts a drill. Returns true only when a
        /// drillable element was found and a drill was started. Returns false when the sheet has no
        /// form elements, no tagged zone contains the cell, or the element found is not drillable.
        /// </summary>
        public static bool TryDrillAtCell(Worksheet worksheet, int row, int column)
        {
            // FormElements is keyed by worksheet name and then by zone key. Each zone has two
            // grids: [0] is indexed relative to the zone's top-left corner, and [1] by row
            // relative to the zone and by absolute column.
            if (FormElements.ContainsKey(worksheet.Name))
            {
                string keyForView = null;
                string inputAddressReferenceForView = null;
                int firstRow = 0;
                int lastRow = 0;
                int firstColumn = 0;
                int lastColumn = 0;
                // Chooses which grid is read after the loop: true for view areas and column-drill
                // zones, false for title areas and row-drill zones.
                bool isColumnExclusionZone = true;
                // Stays null unless a row or column drill zone matched. A non-null value is what
                // routes the click to DrillToElement instead of DrillInPlace.
                bool? isValidforView = null;
                int index = 0;
                // Names are checked in collection order and the loop breaks on the first zone that
                // contains the cell, so where zones overlap the earlier name wins. The bounds left
                // in firstRow and firstColumn are the ones read when the loop stopped.
                foreach (Name name in worksheet.Names)
                {
                    string nameInReferenceAddressStyle = name.Name;
                    if (nameInReferenceAddressStyle.Contains(Localization.Messages.ViewAreaTag()))
                    {
                        // The view key is the text that starts 13 characters after the position of
                        // the view tag in the name.
                        string viewName = nameInReferenceAddressStyle.Substring(nameInReferenceAddressStyle.IndexOf(Localization.Messages.ViewAreaTag()) + 13);
                        var heightwidthname = worksheet.get_Range(nameInReferenceAddressStyle);
                        firstRow = heightwidthname.Row;
                        // Rows.Count turns the zone's height into an inclusive last row; a zone
                        // starting at row 10 with 11 rows gives lastRow 20.
                        lastRow = heightwidthname.Rows.Count + firstRow - 1;
                        // View areas match on rows only, so a click in any column of rows 10 to 20
                        // selects this view.
                        if (row >= firstRow && row <= lastRow)
                        {
                            keyForView = viewName;
                            inputAddressReferenceForView = nameInReferenceAddressStyle;
                            isColumnExclusionZone = true;
                            break;
                        }
                    }

                    if (nameInReferenceAddressStyle.Contains(Localization.Messages.TitleAreaTag()))
                    {
                        string titleName = nameInReferenceAddressStyle.Substring(nameInReferenceAddressStyle.IndexOf(Localization.Messages.TitleAreaTag()) + 15);
                        var titleResultZone = worksheet.get_Range(nameInReferenceAddressStyle);
                        firstRow = titleResultZone.Row;
                        lastRow = titleResultZone.Rows.Count + firstRow - 1;
                        firstColumn = titleResultZone.Column;
                        lastColumn = titleResultZone.Columns.Count + firstColumn - 1;

                        if (row >= firstRow && row <= lastRow && column >= firstColumn && column <= lastColumn)
                        {
                            keyForView = titleName;
                            inputAddressReferenceForView = nameInReferenceAddressStyle;
                            // A title hit is rendered against the view area of the same name,
                            // found by swapping the title tag for the view tag.
                            inputAddressReferenceForView = inputAddressReferenceForView.Replace(Localization.Messages.TitleAreaTag(), Localization.Messages.ViewAreaTag());
                            isColumnExclusionZone = false;

                            break;
                        }
                    }

                    if (nameInReferenceAddressStyle.Contains(Localization.Messages.RowDrillTag()) || nameInReferenceAddressStyle.Contains(Localization.Messages.ColumnDrillTag()))
                    {
                        isColumnExclusionZone = false;
                        // A row drill is assumed first. If the name carries only the column tag,
                        // IndexOf returns -1 here, but the branch below then overwrites the key.
                        string nameRtisdTag = nameInReferenceAddressStyle.Substring(nameInReferenceAddressStyle.IndexOf(Localization.Messages.RowDrillTag()) + 14);
                        if (nameInReferenceAddressStyle.Contains(Localization.Messages.ColumnDrillTag()))
                        {
                            isColumnExclusionZone = true;
                            nameRtisdTag = nameInReferenceAddressStyle.Substring(nameInReferenceAddressStyle.IndexOf(Localization.Messages.ColumnDrillTag()) + 11);
                        }

                        var viewAddress = worksheet.get_Range(nameInReferenceAddressStyle);
                        firstRow = viewAddress.Row;
                        lastRow = viewAddress.Rows.Count + firstRow - 1;
                        firstColumn = viewAddress.Column;
                        lastColumn = viewAddress.Columns.Count + firstColumn - 1;

                        if (row >= firstRow && row <= lastRow && column >= firstColumn && column <= lastColumn)
                        {
                            // index is the clicked cell's offset along the drill axis. For
                            // example, a column drill zone starting at column 4, clicked in column
                            // 7, gives index 3.
                            if (isColumnExclusionZone)
                            {
                                index = column - firstColumn;
                            }
                            else
                            {
                                index = row - firstRow;
                            }
                            isValidforView = true;
                            keyForView = nameRtisdTag;
                            inputAddressReferenceForView = nameInReferenceAddressStyle;
                            if (nameInReferenceAddressStyle.Contains(Localization.Messages.ColumnDrillTag()))
                            {
                                // A drill zone renders into the area named like the zone, with its
                                // row or column drill tag replaced by the drill-area tag.
                                inputAddressReferenceForView = inputAddressReferenceForView.Replace(Localization.Messages.ColumnDrillTag(), Localization.Messages.DrillAreaTag());
                                break;
                            }
                            else
                            {
                                inputAddressReferenceForView = inputAddressReferenceForView.Replace(Localization.Messages.RowDrillTag(), Localization.Messages.DrillAreaTag());
                                break;
                            }
                        }
                    }
                }

                // keyForView is set only on a match, so an empty key means the click fell outside
                // every tagged zone.
                if (!string.IsNullOrEmpty(keyForView))
                {
                    // A drill-zone hit with a valid license goes to DrillToElement. View and title
                    // hits, and drill hits without a valid license, go to DrillInPlace.
                    if (isValidforView != null && AddIn.License.IsValid)
                    {
                        if (!isColumnExclusionZone)
                        {
                            // For example, a title zone at rows 3–4 and columns 2–6, clicked at
                            // row 4 column 3, reads element [1,1].
                            if (FormElements[worksheet.Name][keyForView][0][row - firstRow, column - firstColumn].Drillable)
                            {
                                // The clicked sheet position is stored on the element itself, so
                                // RenderActiveForm receives it together with the element.
                                FormElements[worksheet.Name][keyForView][0][row - firstRow, column - firstColumn].CellRow = row;
                                FormElements[worksheet.Name][keyForView][0][row - firstRow, column - firstColumn].CellColumn = column;

                                DrillToElement(worksheet, inputAddressReferenceForView, FormElements[worksheet.Name][keyForView][0][row - firstRow, column - firstColumn], isColumnExclusionZone, index);
                                return true;
                            }
                        }
                        else
                        {
                            // Grid [1] uses the row offset but the absolute column; a view
                            // starting at row 10, clicked at row 12 column 5, reads element [2,5].
                            if (FormElements[worksheet.Name][keyForView][1][row - firstRow, column].Drillable)
                            {
                                FormElements[worksheet.Name][keyForView][1][row - firstRow, column].CellRow = row;
                                FormElements[worksheet.Name][keyForView][1][row - firstRow, column].CellColumn = column;

                                DrillToElement(worksheet, inputAddressReferenceForView, FormElements[worksheet.Name][keyForView][1][row - firstRow, column], isColumnExclusionZone, index);
                                return true;
                            }
                        }
                    }
                    else
                    {
                        if (!isColumnExclusionZone)
                        {
                            if (FormElements[worksheet.Name][keyForView][0][row - firstRow, column - firstColumn].Drillable)
                            {
                                // RptRowID gets the clicked sheet row here, but the zone's top row
                                // in the [1] branch below.
                                FormElements[worksheet.Name][keyForView][0][row - firstRow, column - firstColumn].RptRowID = row;

                                DrillInPlace(worksheet, inputAddressReferenceForView, FormElements[worksheet.Name][keyForView][0][row - firstRow, column - firstColumn], isColumnExclusionZone);
                                return true;
                            }
                        }
                        else
                        {
                            if (FormElements[worksheet.Name][keyForView][1][row - firstRow, column].Drillable)
                            {
                                FormElements[worksheet.Name][keyForView][1][row - firstRow, column].RptRowID = firstRow;

                                DrillInPlace(worksheet, inputAddressReferenceForView, FormElements[worksheet.Name][keyForView][1][row - firstRow, column], isColumnExclusionZone);
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Drills into one element. It clears output below and to the right of the target area,
        /// then renders with the selected element and index while Excel events are off. A failure
        /// while clearing is only logged at debug level, so rendering still goes ahead.
        /// </summary>
        public static void DrillToElement(Worksheet worksheet, string inputAddressReference, ActiveFormElement afElement, bool isColumnExclusionZone, int index)
        {
            var xApp = ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application;
            // The calculation mode is read before rendering so the finally block can decide how to
            // restore it.
            var originalExcelApp = xApp.Calculation;
            CellCache.Clear();
            try
            {
                Range inputRange = worksheet.get_Range(inputAddressReference);
                ClearFormatsAndRowsBelow(inputRange);
                DeleteColumnsRight(inputRange);
            }
            catch
            {
                AddIn.Debug("Tried to calculate a range on {0} that is not accessible", inputAddressReference);
            }

            // Events are disabled before the try, and the finally turns them back on whether
            // rendering succeeds or throws.
            Helper.DisableExcelEvents(xApp);
            try
            {
                RenderActiveForm(worksheet, inputAddressReference, true, afElement, isColumnExclusionZone, index);
            }
            catch (Exception e)
            {
                AddIn.Error(e, "Error while calculating area {0} on worksheet {1} views and rows..", inputAddressReference, worksheet.Name);
            }
            finally
            {
                // Reset the calclation mode for the sheet
                if (originalExcelApp == XlCalculation.xlCalculationManual)
                {
                    // In manual mode the area is marked dirty and the sheet is calculated, so
                    // fresh values appear without taking the user out of manual mode.
                    try
                    {
                        worksheet.get_Range(inputAddressReference).Dirty();
                        worksheet.Calculate();
                    }
                    catch (Exception e)
                    {
                        AddIn.Error(e, "Error while calculating area {0} after processing drillthroughs..", inputAddressReference);
                    }
                }
                else
                {
                    // Any mode other than manual is set back to automatic.
                    xApp.Calculation = XlCalculation.xlCalculationAutomatic;
                }

                Helper.EnableExcelEvents(xApp, true);
            }
        }

        /// <summary>
        /// Re-renders a view or title zone in place. It clears rows below the view area and columns
        /// to the right of its paired title area, resets the shared retry state and renders. It
        /// then restores calculation, reformats the sheet, turns events back on and logs the total
        /// time at info level.
        /// </summary>
        private static void DrillInPlace(Worksheet worksheet, string inputAddressReference, ActiveFormElement selectedActiveFormElement, bool isColumnExclusionZone)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            CellCache.Clear();
            var xApp = ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application;
            var originalExcelApp = xApp.Calculation;
            try
            {
                ClearFormatsAndRowsBelow(worksheet.get_Range(inputAddressReference));
            }
            catch
            {
                AddIn.Debug("Tried to calculate a range on {0} that is not accessible", inputAddressReference);
            }

            // The default is kept only if the replacement throws, so the debug message still has
            // an address to name.
            var inputAddressReferenceTitle = Localization.Messages.DefaultTitleAddress();
            try
            {
                // The title area is found by swapping the view tag for the title tag. A reference
                // without the view tag is used unchanged.
                inputAddressReferenceTitle = inputAddressReference.Replace(Localization.Messages.ViewAreaTag(), Localization.Messages.TitleAreaTag());
                DeleteColumnsRight(worksheet.get_Range(inputAddressReferenceTitle));
            }
            catch
            {
                AddIn.Debug("Tried to calculate a range on {0} that is not accessible", inputAddressReferenceTitle);
            }

            try
            {
                // Because events are disabled inside the try, the finally turns them back on even
                // if disabling them or rendering fails.
                Helper.DisableExcelEvents(xApp);
                pendingKeys.Clear();
                aliasMap.Clear();
                retryAttempts = 0;
                RenderActiveForm(worksheet, inputAddressReference, selectedActiveFormElement, isColumnExclusionZone);

                if (pendingKeys.Count > 0)
                {
                    AddIn.Warn("Some drillthrough reports could not be refreshed because TM1 reported the following errors:\r\n{2}", inputAddressReference, worksheet.Name, string.Join("\r\n", aliasMap.Select(kv => kv.Value)));
                }
            }
            catch (Exception exc)
            {
                AddIn.Error(exc, "Error while calculating area {0} on worksheet {1} views and rows..", inputAddressReference, worksheet.Name);
            }
            finally
            {
                // Reset the calclation mode for the sheet
                if (originalExcelApp == XlCalculation.xlCalculationManual)
                {
                    try
                    {
                        worksheet.get_Range(inputAddressReference).Dirty();
                        worksheet.Calculate();
                    }
                    catch (Exception exce)
                    {
                        AddIn.Error(exce, "Error while calculating area {0} after processing drillthroughs..", inputAddressReference);
                    }
                }
                else
                {
                    xApp.Calculation = XlCalculation.xlCalculationAutomatic;
                }

                // Sheet formatting and a second cache clear run after every render, whether or not
                // it succeeded.
                FormatReportSheet(worksheet);
                Helper.EnableExcelEvents(xApp, true);
                CellCache.Clear();

                stopwatch.Stop();
                AddIn.Info("Views recalculation completed for area {0} on worksheet {1}: took {2}ms.", inputAddressReference, worksheet.Name, stopwatch.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Applies template formats to result rows. Each result cell's text is looked up among the
        /// groups from GetRowGroups, and the matching rows, across the full result width, are
        /// unioned per title. Each union then gets one formats-only paste, so cell values are not
        /// changed. Returns early when no groups are found.
        /// </summary>
        private static void PasteGroupedFormats(ExcelReference rowTitleReference, ExcelReference rowResultReference, Range resultRange, Worksheet topRowWorksheet, int topRow)
        {
            Stopwatch copypastestopwatch = new Stopwatch();

            AddIn.Debug("Entering drillthrough copy/paste function on {0}..", topRowWorksheet.Name);

            // ExcelReference columns start at zero while Interop Cells start at one, so
            // ColumnFirst 2 becomes sheet column 3.
            int firstColumn = rowResultReference.ColumnFirst + 1;
            int lastColumn = rowResultReference.ColumnLast + 1;

            var rowTitlesAndReferences = GetRowGroups(topRowWorksheet, rowTitleReference, rowResultReference);
            if (rowTitlesAndReferences == null) return;

            var xApp = ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application;
            AddIn.Debug("Entering drillthrough copy/past loop in f.");
            copypastestopwatch.Start();

            Dictionary<string, Range> uniqueResultSets = new Dictionary<string, Range>();
            Dictionary<string, List<int>> uniqueResultSetsIndices = new Dictionary<string, List<int>>();

            // Result cell i is paired with sheet row topRow + i, so resultRange is read as one
            // cell per row. Range indexing starts at 1, hence i + 1.
            for (int i = 0; i < resultRange.Count; i++)
            {
                Range titleCell = (Range)resultRange[i + 1];
                // Value2 is read raw and converted to text, so both numeric and text titles can be
                // matched against the group keys.
                string title = Convert.ToString(titleCell.Value2);

                //Gets Title in the rowlist
                if (rowTitlesAndReferences.ContainsKey(title))
                {
                    Range xRangeNext = topRowWorksheet.Range[topRowWorksheet.Cells[topRow + i, firstColumn], topRowWorksheet.Cells[topRow + i, lastColumn]];

                    // For example, titles A, B, A starting at topRow 20 give rows 20 and 22 for A
                    // and row 21 for B, which means two pastes instead of three.
                    if (uniqueResultSets.ContainsKey(title) == false)
                    {
                        uniqueResultSetsIndices.Add(title, new List<int>());
                        uniqueResultSetsIndices[title].Add(topRow + i);
                        uniqueResultSets[title] = xRangeNext;
                    }
                    else
                    {
                        uniqueResultSetsIndices[title].Add(topRow + i);
                        // Interop's Union takes thirty positional arguments, so the unused ones
                        // are passed as Type.Missing.
                        uniqueResultSets[title] = (Range)xApp.Union(uniqueResultSets[title], xRangeNext,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    }
                }
            }
            copypastestopwatch.Stop();
            AddIn.Debug("Completed drillthrough copy/paste function in {0}ms", copypastestopwatch.ElapsedMilliseconds);
            copypastestopwatch.Restart();

            AddIn.Debug("Entering large copy/paste command.");
            foreach (KeyValuePair<string, Range> item in uniqueResultSets)
            {
                AddIn.Trace("Copying across for label {0}", item.Key);
                AddIn.Trace("Copying across address {0}", item.Value.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing]);
                // Copy puts the group's template range on the clipboard, and PasteSpecial with
                // xlPasteFormats applies only its formatting to the whole union.
                rowTitlesAndReferences[item.Key].Copy(Type.Missing);
                item.Value.PasteSpecial(XlPasteType.xlPasteFormats, XlPasteSpecialOperation.xlPasteSpecialOperationNone, false, false);
            }
            copypastestopwatch.Stop();
            AddIn.Debug("Completed large copy/paste command in {0}ms", copypastestopwatch.ElapsedMilliseconds);
        }
    }
}
