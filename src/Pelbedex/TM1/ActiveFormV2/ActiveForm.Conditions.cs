/*
 * Conditional formatting rules that overlap a report's row block are narrowed to the first cell of
 * their range and later restored to their recorded range. A shared list of ConditionSnapshot
 * entries links the two steps, so CollectFormatConditions must run before ReapplyFormatConditions
 * on the same list. The class also reads one column into a 1-based two-dimensional array and turns
 * a selected row or column into an offset. The row offset leaves out cross-drill rows. It also
 * gathers the tuple members that are neither titles nor row members.
 */
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using Application = Microsoft.Office.Interop.Excel.Application;
using RibbonControl = ExcelDna.Integration.CustomUI.RibbonControl;
using Pelbedex.TM1.DB;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace Pelbedex.TM1.ActiveFormV2
{
    public partial class ActiveForm
    {
        /// <summary>
        /// Fills the list in two passes and returns how many rules were narrowed. If the first pass
        /// fails, the list is emptied and 0 is returned.
        /// </summary>
        private int CollectFormatConditions(Worksheet workSheet, Range targetCell, int col1, int col2, List<ConditionSnapshot> xlfcStructures)
        {
            try
            {
                // The column span widens to cover both the report rows and col1..col2. For
                // example, rows at columns 2..4 with col1 3 and col2 6 give columns 2..6. An empty
                // TM1RptRowsOrdered makes First throw, which ends in the catch.
                int firstCol = Math.Min(TM1RptRowsOrdered.First().Cell.Column, col1);
                int lastCol = Math.Max(TM1RptRowsOrdered.Last().Cell.Column, col2);
                
                // The block covers every row of targetCell. A target starting at row 10 with 3
                // rows gives rows 10..12.
                Range topElement = workSheet.Range[workSheet.Cells[targetCell.Row, firstCol], workSheet.Cells[targetCell.Row + targetCell.Rows.Count - 1, lastCol]];
                
                FormatConditions formatConditions = workSheet.Cells.FormatConditions;
                // FormatConditions is indexed from 1, so the loop runs through Count inclusive.
                for (int i = 1; i <= formatConditions.Count; i++)
                {
                    dynamic cfStructure = formatConditions.Item(i);

                    if (cfStructure != null)
                    {
                        // get current range
                        Range current = cfStructure.AppliesTo;

                        // Intersect returns null when the rule's range and the block share no
                        // cell, so such rules are not recorded.
                        if (workSheet.Application.Intersect(current, topElement) != null)
                        {
                            int priority = cfStructure.Priority;

                            // The index, priority and A1 address are kept together so that later
                            // steps can confirm the rule at that index is still the same one
                            // before changing it.
                            xlfcStructures.Add(new ConditionSnapshot()
                            {
                                StartRel = i,
                                Priority = priority,
                                DestinationAddress = current,
                                RelativeDestinationAddress = current.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing]
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AddIn.Debug(ex, "Sub ApplyConditionalFormattingToTuple: {0}", ID);
                // Clearing drops entries added before the failure, so the second pass and the
                // reapply find nothing to do.
                xlfcStructures.Clear();
                return 0;
            }

            // Pass 2: Apply CF based on tuple
            int c = 0;
            foreach (var xlfcStructure in xlfcStructures)
            {
                try
                {
                    dynamic rootCf = workSheet.Cells.FormatConditions.Item(xlfcStructure.StartRel);
                    Range rootRange = rootCf.AppliesTo;
                    int rootPriority = rootCf.Priority;
                    // A rule is narrowed only while both its priority and its address still match
                    // the snapshot. Otherwise the mismatch is logged and the rule is left alone.
                    if (rootPriority == xlfcStructure.Priority && rootRange.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing] == xlfcStructure.RelativeDestinationAddress)
                    {
                        // Cells[1, 1] is the top-left cell of the recorded range, so $B$5:$F$20
                        // becomes $B$5.
                        rootRange = xlfcStructure.DestinationAddress.Cells[1, 1];
                    
                        rootCf.ModifyAppliesToRange(rootRange);
                        // A non-null narrowed address is what makes an entry eligible for
                        // ReapplyFormatConditions.
                        xlfcStructure.RelativeDestinationAddressSubs = rootRange.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing];
                        c++;
                    }
                    else
                    {
                        AddIn.Debug("Sheet: {0}, {1}, {2} {3}, Got {4}, {5} RelRef: {6} from {7}", ID, xlfcStructure.StartRel, xlfcStructure.Priority, xlfcStructure.RelativeDestinationAddress, rootPriority, rootRange.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing], xlfcStructure.RelativeDestinationAddressSubs, xlfcStructure.RelativeDestinationAddress);
                    }
                }
                catch (Exception ex)
                {
                    // A failure skips only this entry, and its narrowed address stays null.
                    AddIn.Debug(ex, "Sub ApplyConditionalFormattingToTuple ?: {0}, {1} {2}", ID, xlfcStructure.StartRel,
                        xlfcStructure.RelativeDestinationAddress);
                }
            }

            return c;
        }

        /// <summary>
        /// Returns how many rules were given back their recorded range. Entries never narrowed are
        /// skipped.
        /// </summary>
        private int ReapplyFormatConditions(Worksheet workSheet, List<ConditionSnapshot> xlfcStructures)
        {
            //Pass 3: Reapply
            int c = 0;
            foreach (var cfStructure in xlfcStructures)
            {
                if (cfStructure.RelativeDestinationAddressSubs != null)
                {
                    try
                    {
                        dynamic rootCf = workSheet.Cells.FormatConditions.Item(cfStructure.StartRel);
                        Range rootRange = rootCf.AppliesTo;
                        int rootPriority = rootCf.Priority;
                        
                        // Restoring requires the rule to still carry the narrowed address. A rule
                        // changed in the meantime is left as found and only warned about.
                        if (rootPriority == cfStructure.Priority && rootRange.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing] == cfStructure.RelativeDestinationAddressSubs)
                        {
                            // verify previous state is ok
                            rootCf.ModifyAppliesToRange(cfStructure.DestinationAddress);
                            c++;
                        }
                        else
                        {                       
                            AddIn.Warn("Sheet: {0}, {1}, {2} {3}, Got {4}, {5} Set {5} RelRef: {6}", ID, cfStructure.StartRel, cfStructure.Priority, cfStructure.RelativeDestinationAddressSubs, rootPriority, rootRange.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing], cfStructure.RelativeDestinationAddress);
                        }
                     }
                    catch (Exception ex)
                    {
                        AddIn.Warn(ex, "Sub PasteConditionalFormattingToTuple: {0}, {1} {2}", ID, cfStructure.StartRel,
                            cfStructure.RelativeDestinationAddress);
                    }
                }
            }

            return c;
        }

        /// <summary>
        /// col1 is used as the first row. rowCount cells are read down column col.
        /// </summary>
        private static object[,] ReadRangeValues(Worksheet workSheet, int col1, int rowCount, int col)
        {
            var values = workSheet.Range[workSheet.Cells[col1, col], workSheet.Cells[col1 + rowCount - 1, col]].Value2;
            // Value2 of a single cell is a scalar rather than an array. It is therefore wrapped
            // into a 1-based [rowCount, 1] array so callers can always index from [1, 1].
            if (!(values is object[,] valuesArr))
            {
                valuesArr = (object[,]) Array.CreateInstance(typeof(object), new[] { rowCount, 1 }, new[] { 1, 1 });
                valuesArr[1, 1] = values;
            }

            return valuesArr;
        }
        
        /// <summary>
        /// Returns the raw difference between the rows, minus the row counts of cross drills at or
        /// above the selected row. For example, selectedRow 15 and firstRow 10 give 5. A cross
        /// drill at row 12 with 2 rows lowers this to 3.
        /// </summary>
        public int GetTupleOnRowsN(int selectedRow, int firstRow)
        {
            var tupleRow = selectedRow - firstRow;
            // When SkipCrossDrillCheck is true, the raw difference is returned unchanged.
            if (SkipCrossDrillCheck == false)
            {
                if (CrossDrills != null && CrossDrills.Count() > 0)
                {
                    var aboveRows = CrossDrills.Where(crxDrill => crxDrill.CellReference.Row <= selectedRow);
                    foreach (var aboveRow in aboveRows)
                    {
                        tupleRow -= aboveRow.RowsCount;
                    }
                }
            }
            return tupleRow;
        }

        /// <summary>
        /// This is a plain difference with no cross-drill adjustment. Column 7 from first column 3
        /// gives 2.
        /// </summary>
        public int GetTupleOnColumnsN(int selectedColumn, int firstColumn)
        {
            var tupleCol = selectedColumn - firstColumn;
            return tupleCol;
        }

        /// <summary>
        /// Every member of every DBRW tuple is copied unless a title contains it or it equals a row
        /// member. Repeats across rows are kept.
        /// </summary>
        public List<Member> GetColumnMembers()
        {
            List<Member> NonTitlesRows = new List<Member>();
            foreach (var DBRow in DBRWsOrdered)
            {
                foreach (var m in DBRow.Tuple.Where(m => 
                    this.TM1RptView.Titles.FirstOrDefault(t => t.Contains(m)) == null
                    && this.TM1RptRowsOrdered.FirstOrDefault(r => r.RowMember == m) == null))
                    NonTitlesRows.Add(new Member(m.Dimension, m.Hierarchy, m.Element));
            }

            return NonTitlesRows;
        }
    }
}
