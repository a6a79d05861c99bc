/*
 * Rebuilds the look of one report block after its rows are refreshed, driven by the view's format
 * references, the named report range and the cellset axes. Each row's template key is read once
 * from the FmtColReference column. Template formats are then pasted onto the matching rows, with
 * rows grouped so each template is copied only once. With TM1RptColumns entries, the header block
 * is also reformatted across every axis-0 tuple and repeated header labels are hidden. Format
 * conditions are snapshotted before indentation, labels and a component refresh are written, and a
 * finally block reapplies them even when those steps throw.
 */
using App.ButtonMigration;
using Localization;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Pelbedex.TM1.ActiveFormV2
{
    public partial class ActiveForm
    {
        /// <summary>
        /// Each phase logs its own timing through AddIn.Debug. The total is logged only when the
        /// method ends without an exception, because that call sits after the try/finally.
        /// </summary>
        private void RefreshFormatting(Worksheet sheet)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            AddIn.Debug(Messages.DoFormattingEntryWithId(), ID);

            SaveSheet(sheet);

            // Each reference coordinate is shifted up by one before it is used as a sheet row or
            // column number. columSourceHeader is the column holding each row's template key.
            int columSourceHeader = TM1RptView.FmtColReference.ColumnFirst + 1;
            int rowSourceFirst = TM1RptView.FmtRangeReference.RowFirst + 1;
            int rowSourceLast = TM1RptView.FmtRangeReference.RowLast + 1;
            int columnFirst = TM1RptView.FmtRangeReference.ColumnFirst + 1;
            int columnLast = TM1RptView.FmtRangeReference.ColumnLast + 1;

            // get first view row and row count
            Range rptrowsRange = sheet.Range[Messages.RangeRptIdRefPrefix() + ID]; // rows where view is located
            int rowRptFirst = rptrowsRange.Row;
            int rowRptCount = rptrowsRange.Rows.Count;

            // create an array to store the names of the subset elements
            object[,] viewRows = ReadRangeValues(sheet, rowRptFirst, rowRptCount, columSourceHeader);

            // Stays empty until CollectFormatConditions fills it after the branches below, and
            // ReapplyFormatConditions reads it back in the finally block.
            List<ConditionSnapshot> mergedCellRange = new List<ConditionSnapshot>();

            // With TM1RptColumns entries the header block above the data is reformatted across all
            // axis-0 tuples; with none, only the rows get template formats.
            if (TM1RptColumns != null && TM1RptColumns.Count() > 0)
            {
                AddIn.Debug(Messages.DoFormattingTitlesConfigurationWithId(), ID);

                int cardinalityRows = Cellset.Axes[0].Cardinality;

                // The header takes one sheet row per ordered column entry directly above the data:
                // with data starting at row 10 and two entries, destRow is 8 and sourceRow is 9.
                // The destination runs from destColumn across cardinalityRows columns, e.g.
                // columns 3 to 7 for destColumn 3 and a cardinality of 5.
                int destRow = TM1RptDataRange.Row - TM1RptColumnsOrdered.Count();
                int destColumn = TM1RptColumnsOrdered.First().Cell.Column;
                int sourceRow = TM1RptDataRange.Row - 1;
                int sourceColumn = TM1RptColumnsOrdered.Last().Cell.Column;

                // titles 
                AddIn.Debug(Messages.DoFormattingTitlesApplyWithId(), ID);

                Range rangeTitle = sheet.Range[Messages.RangeRptIdTitPrefix() + ID];

                Range source = sheet.Range[sheet.Cells[destRow, destColumn],
                                    sheet.Cells[sourceRow, sourceColumn]];

                Range dest = sheet.Range[sheet.Cells[destRow, destColumn],
                                    sheet.Cells[sourceRow, destColumn + cardinalityRows - 1]];

                // Only formats are pasted, so whatever values the header cells hold are left as
                // they are.
                source.Copy();
                SaveSheet(sheet);
                dest.PasteSpecial(XlPasteType.xlPasteFormats, XlPasteSpecialOperation.xlPasteSpecialOperationNone, false, false);

                // Templates are keyed by the text found in the key column; a report row whose key
                // has no entry here gets no format in this branch.
                Dictionary<string, Range> rangesTitles2 = ActiveFormRenderer.MapRowsByKey(sheet,
                    TM1RptView.FmtColReference, TM1RptView.FmtRangeReference, cardinalityRows, destColumn);

                Dictionary<string, Range> titleMergeCells = new Dictionary<string, Range>();

                Stopwatch titlesCopySw = Stopwatch.StartNew();
                for (int rowX = 0; rowX < rowRptCount; rowX++)
                {
                    int rowSheet = rowRptFirst + rowX;
                    // viewRows is read with 1-based indices, so report row rowX is element [rowX +
                    // 1, 1].
                    string titleValue = Convert.ToString(viewRows[rowX + 1, 1]);

                    if (rangesTitles2.ContainsKey(titleValue))
                    {
                        Range range2 = sheet.Range[sheet.Cells[rowSheet, columnFirst],
                                sheet.Cells[rowSheet, destColumn + cardinalityRows - 1]];

                        // Rows sharing a key are unioned into one area, so the loop below copies
                        // and pastes each template once per key instead of once per row. Each
                        // row's area spans columnFirst to the last tuple column, destColumn +
                        // cardinalityRows - 1.
                        if (!titleMergeCells.ContainsKey(titleValue))
                        {
                            titleMergeCells[titleValue] = range2;
                        }
                        else
                        {
                            titleMergeCells[titleValue] = sheet.Application.Union(titleMergeCells[titleValue], range2);
                        }

                    }
                }

                titlesCopySw.Stop();
                AddIn.Debug(Messages.DoFormattingTitlesApplyCountsWithId(), rowRptCount, titleMergeCells.Count(), titlesCopySw.ElapsedMilliseconds);

                AddIn.Debug(Messages.DoFormattingTitlesMergeStartWithId(), ID);
                Stopwatch titleMergeSw = Stopwatch.StartNew();
                foreach (KeyValuePair<string, Range> mergeCell in titleMergeCells)
                {
                    AddIn.Trace(Messages.DoFormattingTitlesMergeWithId(), ID, mergeCell.Key);
                    // One template copy is pasted onto the whole union for its key in a single
                    // PasteSpecial call.
                    rangesTitles2[mergeCell.Key].Copy();
                    SaveSheet(sheet);
                    mergeCell.Value.PasteSpecial(XlPasteType.xlPasteFormats, XlPasteSpecialOperation.xlPasteSpecialOperationNone, false, false);
                }
                titleMergeSw.Stop();
                AddIn.Debug(Messages.DoFormattingTitlesMergeEndCountWithId(), titleMergeCells.Count(), titleMergeSw.ElapsedMilliseconds);

                // delete the columns if there are more than one column in the header
                if (cardinalityRows > 1)
                {
                    AddIn.Debug(Messages.DoFormattingTitlesDeleteWithId(), ID);

                    // With one tuple the range would run from destColumn + 1 back to destColumn,
                    // which Excel treats as a two-column rectangle, so the guard keeps a
                    // cardinality of 1 from deleting anything. For destColumn 3 and a cardinality
                    // of 5, columns 4 to 7 of the template rows are removed, shifting cells left
                    // within those rows only.
                    sheet.Range[sheet.Cells[rowSourceFirst, destColumn + 1],
                                            sheet.Cells[rowSourceLast, destColumn + cardinalityRows - 1]].
                                            // then delete it
                                            Delete(XlDeleteShiftDirection.xlShiftToLeft);
                }

                // Set values on header
                AddIn.Debug(Messages.DoFormattingTitlesSetValuesWithId(), ID);
                rangeTitle.Value2 = Cellset.Axes[0].BuildExpandedMatrix2(GetTitleIncludeDimension(), true, GetTitleIncludeAttributes());

                #region colors
                AddIn.Debug(Messages.DoFormattingTitlesColorChangedWithId(), ID);
                // titles
                Stopwatch colorSw = Stopwatch.StartNew();
                int colorCount = 0;
                // Hides a label that repeats the one in the tuple to its left by setting its font
                // color to its fill color. Level i is sheet row rangeTitle.Row + i and tuple j is
                // column rangeTitle.Column + j. j starts at 1 so the first cell of each run stays
                // visible, and the last level is never examined. Example: for tuples (A,x) then
                // (A,y), level 0 of the second tuple turns invisible.
                for (int i = 0; i < TM1RptColumnsOrdered.Count() - 1; i++)
                {
                    for (int j = 1; j < Cellset.Axes[0].Tuples.Length; j++)
                    {
                        string memberNameNow = Cellset.Axes[0].Tuples[j].Members[i].Name;
                        string memberPreviewName = Cellset.Axes[0].Tuples[j - 1].Members[i].Name;

                        if (memberNameNow == memberPreviewName)
                        {
                            Range currentCell = sheet.Cells[rangeTitle.Row + i, rangeTitle.Column + j];
                            // Interior.Color returns a numeric RGB value, which is cast here so it
                            // can be assigned to Font.Color unchanged.
                            XlRgbColor currentCellColor = (XlRgbColor)currentCell.Interior.Color;

                            currentCell.Font.Color = currentCellColor;
                            colorCount++;
                        }
                    }
                }
                colorSw.Stop();
                AddIn.Debug(Messages.DoFormattingTitlesColorChangedEndWithId(), colorCount, colorSw.ElapsedMilliseconds);
                #endregion

            }
            else
            {
                AddIn.Debug(Messages.DoFormattingTitlesKeepOriginalWithId(), ID);

                // Templates are keyed by row group. Every report row still gets an entry in
                // titleMergeCells, but only keys found here are pasted and counted in
                // rptTitles2Count.
                Dictionary<string, Range> rangesTitles = ActiveFormRenderer.GetRowGroups(sheet,
                    TM1RptView.FmtColReference, TM1RptView.FmtRangeReference);

                Dictionary<string, Range> titleMergeCells = new Dictionary<string, Range>();
                Stopwatch titlesCopySw = Stopwatch.StartNew();
                // Each key collects a union of its rows from columnFirst to columnLast, the fixed
                // template width, rather than the tuple-based width used in the header branch.
                for (int rowX = 0; rowX < rowRptCount; rowX++)
                {
                    int rowSheet = rowRptFirst + rowX;
                    string titleValue = Convert.ToString(viewRows[rowX + 1, 1]);

                    if (titleMergeCells.ContainsKey(titleValue))
                    {

                        if (titleMergeCells[titleValue] == null)
                        {
                            titleMergeCells[titleValue] = sheet.Range[sheet.Cells[rowSheet, columnFirst],
                                sheet.Cells[rowSheet, columnLast]];
                        }
                        else
                        {
                            titleMergeCells[titleValue] = sheet.Application.Union(titleMergeCells[titleValue], 
                                sheet.Range[sheet.Cells[rowSheet, columnFirst], sheet.Cells[rowSheet, columnLast]]);
                        }

                    }
                    else
                    {
                        titleMergeCells.Add(titleValue,
                            sheet.Range[sheet.Cells[rowSheet, columnFirst], sheet.Cells[rowSheet, columnLast]]);
                    }
                }
                titlesCopySw.Stop();
                AddIn.Debug(Messages.DoFormattingTitlesKeepOriginalCountsWithId(), rowRptCount, titleMergeCells.Count(), titlesCopySw.ElapsedMilliseconds);

                Stopwatch titleSw = Stopwatch.StartNew();
                int rptTitles2Count = 0;
                foreach (KeyValuePair<string, Range> mergeCell in titleMergeCells)
                {

                    if (rangesTitles.ContainsKey(mergeCell.Key))
                    {
                        rangesTitles[mergeCell.Key].Copy();
                        SaveSheet(sheet);
                        mergeCell.Value.PasteSpecial(XlPasteType.xlPasteFormats, XlPasteSpecialOperation.xlPasteSpecialOperationNone, false, false);
                        rptTitles2Count++;
                    }
                }
                titleSw.Stop();
                AddIn.Debug(Messages.DoFormattingTitlesKeepOriginalMergeEndCountWithId(), rptTitles2Count, titleSw.ElapsedMilliseconds);
            }

            #region Merge
            Stopwatch mergeSw = Stopwatch.StartNew();
            // Snapshots are taken after the format pastes and before indentation and labels are
            // written. The returned count and the number of snapshots are logged separately.
            int mergeCount = CollectFormatConditions(sheet, rptrowsRange, columnFirst, columnLast, mergedCellRange);
            mergeSw.Stop();
            AddIn.Debug(Messages.DoFormattingMergeCountsWithId(), mergeCount, mergedCellRange.Count, mergeSw.ElapsedMilliseconds);
            #endregion

            // The finally block makes ReapplyFormatConditions run even if indentation, labels or
            // RefreshComponents throw. The exception still propagates and skips the exit log.
            try
            {
                SaveSheet(sheet);

                AddIn.Debug(Messages.DoFormattingIndentationWithId(), ID);
                // The block covers every report row and the columns from the first to the last
                // ordered row entry. Each matrix below is written to it in a single assignment
                // rather than cell by cell, with building and writing timed apart.
                dynamic indentRange = sheet.Range[sheet.Cells[rptrowsRange.Row, TM1RptRowsOrdered.First().Cell.Column],
                    sheet.Cells[rptrowsRange.Row + rptrowsRange.Rows.Count - 1, TM1RptRowsOrdered.Last().Cell.Column]];

                // ADD Indentation
                Stopwatch indentSw1 = Stopwatch.StartNew();
                int[,] indentMatrix = Cellset.Axes[1].BuildIndentationMatrix2(GetIndentIncludeDimension(), GetInlcudeAttributes());
                indentSw1.Stop();
                Stopwatch indentSw2 = Stopwatch.StartNew();
                indentRange.IndentLevel = indentMatrix;
                indentSw2.Stop();
                AddIn.Debug(Messages.DoFormattingIndentationCountsWithId(), indentSw1.ElapsedMilliseconds, indentSw2.ElapsedMilliseconds);

                // ADD row values
                AddIn.Debug(Messages.DoFormattingTitlesSetValuesWithId(), ID);
                Stopwatch valueSw1 = Stopwatch.StartNew();
                string[,] membersValues = Cellset.Axes[1].BuildExpandedMatrix2(GetIncludeDimension(), false, GetInlcudeAttributes());
                valueSw1.Stop();
                Stopwatch valueSw2 = Stopwatch.StartNew();
                // As with any array written to Range.Value, cells not covered by a smaller matrix
                // show #N/A.
                indentRange.Value = membersValues;
                valueSw2.Stop();
                AddIn.Debug(Messages.DoFormattingTitlesCompleteCountsWithId(), valueSw1.ElapsedMilliseconds, valueSw2.ElapsedMilliseconds);

                // Refresh view range
                Stopwatch rangeRefreshSw = Stopwatch.StartNew();
                RefreshComponents(sheet, rptrowsRange);
                rangeRefreshSw.Stop();
                AddIn.Debug(Messages.DoFormattingRefreshRangeCountsWithId(), rangeRefreshSw.ElapsedMilliseconds);
            }
            finally
            {
                Stopwatch restoreSheetSw = Stopwatch.StartNew();
                // Writes back the snapshots gathered before the try; the count it returns is only
                // logged.
                int restoreCount = ReapplyFormatConditions(sheet, mergedCellRange);
                restoreSheetSw.Stop();
                AddIn.Debug(Messages.DoFormattingRestoreSheetWithId(), restoreCount, restoreSheetSw.ElapsedMilliseconds);
            }
            stopwatch.Stop();
            AddIn.Debug(Messages.DoFormattingExitWithId(), ID, stopwatch.ElapsedMilliseconds);

        }

    }
}
