/*
 * Maps an Active Form worksheet's layout onto its cube dimensions and resolves a requested element
 * against a live hierarchy. The two snapshot methods read formulas and values straight from Excel
 * cells: they find the locator column and row, scan the header row or header column for member
 * labels, and then name the dimension from cell formulas, from cube dimensions minus title
 * dimensions, or from the cellset axes chosen by PickAxes. SnapshotRowAxis calls
 * SnapshotColumnAxis only to exclude the column dimension. ResolveAxisTargetAsync is independent
 * of the sheet: it fetches the hierarchy's elements, builds a name-and-attribute index, falls back
 * to ResolveElementTool's strategies, and labels the result in the style of the existing members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelbedex.TM1.ActiveFormV2;
using Pelbedex.TM1.API;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;
using Axis = Pelbedex.TM1.API.Axis;
using Tuple = Pelbedex.TM1.API.Tuple;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    /// <summary>
    /// Helpers for inspecting the Active Form's column and row axes: which
    /// dimension each axis carries and which member sits in which sheet cell,
    /// plus resolution of a requested element against the live hierarchy.
    /// </summary>
    public static partial class AfColumnHelper
    {
        /// <summary>
        /// Picks the cellset axes that best match the Active Form's data range:
        /// the column axis is the one whose tuple count is closest to the data
        /// range's column count, the row axis is the closest other axis by row count.
        /// </summary>
        public static void PickAxes(ActiveForm af, out Axis columnAxis, out Axis rowAxis)
        {
            // Both outputs start as null, so every early return leaves the caller with no axes
            // rather than stale values.
            columnAxis = null;
            rowAxis = null;

            if (af == null || af.Cellset == null || af.Cellset.Axes == null)
            {
                return;
            }

            // Axes that are null or have no tuples cannot be matched by size, so only axes with at
            // least one tuple take part.
            var candidates = af.Cellset.Axes
                .Where(a => a != null && a.Tuples != null && a.Tuples.Length > 0)
                .ToList();
            if (candidates.Count == 0)
            {
                return;
            }

            // Zero means the data range could not be measured, which switches both picks below to
            // their size-free fallbacks.
            int dataRowsExpected = 0;
            int dataColsExpected = 0;
            // Any COM error reading the data range is swallowed and leaves both expected counts at
            // zero.
            try
            {
                Microsoft.Office.Interop.Excel.Range dr = af.TM1RptDataRange;
                if (dr != null)
                {
                    dataColsExpected = dr.Columns.Count;
                    dataRowsExpected = dr.Rows.Count;
                }
            }
            catch { }

            Axis col;
            // Example: a data range 12 columns wide with candidate axes of 12 and 48 tuples gives
            // distances 0 and 36, so the 12-tuple axis becomes the column axis; on equal distances
            // the axis earlier in the cellset wins, because OrderBy is stable.
            if (dataColsExpected > 0)
            {
                col = candidates.OrderBy(a => Math.Abs(a.Tuples.Length - dataColsExpected)).First(); // LINQ
            }
            else
            {
                // With no width to compare against, the axis with the fewest tuples is taken as
                // the column axis.
                col = candidates.OrderBy(a => a.Tuples.Length).First(); // LINQ
            }

            Axis row;
            if (dataRowsExpected > 0)
            {
                // The column axis is excluded before ranking by row distance, so both outputs are
                // never the same axis; with a single candidate the row axis stays null.
                row = candidates.Where(a => a != col).OrderBy(a => Math.Abs(a.Tuples.Length - dataRowsExpected)).FirstOrDefault(); // LINQ
            }
            else
            {
                // Without a row count, the first remaining axis in cellset order becomes the row
                // axis.
                row = candidates.FirstOrDefault(a => a != col); // LINQ
            }

            columnAxis = col;
            rowAxis = row;
        }

        /// <summary>
        /// Builds a picture of the Active Form's column axis: sheet geometry of the data area, the
        /// header cells and the member text in each, and the column and row dimension names. It
        /// returns a snapshot in every case; callers must check Ok, since on failure Error holds
        /// the reason and the other fields are whatever had been filled in up to that point.
        /// </summary>
        public static ColumnAxisSnapshot SnapshotColumnAxis(ActiveForm af)
        {
            ColumnAxisSnapshot snap = new ColumnAxisSnapshot();
            if (af == null)
            {
                snap.Error = "af is null";
                return snap;
            }

            TM1RptView rpt = af.TM1RptView;
            snap.Instance = rpt != null ? rpt.Instance : null;
            snap.Cube = rpt != null ? rpt.Cube : null;

            // Without the report's data range there is no geometry to work from, so the method
            // stops here with only Instance and Cube set.
            Microsoft.Office.Interop.Excel.Range dataRange = af.TM1RptDataRange;
            if (dataRange == null)
            {
                snap.Error = "AF TM1RptDataRange was null - the active worksheet does not appear to be an AF sheet";
                return snap;
            }

            // Range.Row and Range.Column are 1-based sheet coordinates of the data range's
            // top-left cell.
            snap.DataFirstRow = dataRange.Row;
            snap.DataRowCount = dataRange.Rows.Count;
            snap.DataFirstCol = dataRange.Column;
            // Example: a range starting at column 5 and spanning 12 columns gives DataLastCol 5 +
            // 12 - 1 = 16.
            snap.DataLastCol = dataRange.Column + dataRange.Columns.Count - 1;
            // Member labels for the columns are expected in the row directly above the first data
            // row.
            snap.MonthHeaderRow = dataRange.Row - 1;

            // If the worksheet cannot be obtained, every cell scan below is skipped and only cube
            // metadata or the cellset can supply the dimension.
            Worksheet sheet = null;
            try
            {
                sheet = dataRange.Worksheet;
                snap.SheetName = sheet.Name;
            }
            catch { /* non-fatal */ }

            // Find the leftmost column of the data range whose first-row formula
            // is a dim locator (=D{n}); when none is found the data range's
            // first column is used.
            int probeHi = Math.Min(snap.DataLastCol, snap.DataFirstCol + 256);

            // Stays at the range's first column when no locator is found within the probed span.
            int dimColBase = snap.DataFirstCol;

            if (sheet != null)
            {
                for (int c = snap.DataFirstCol; c <= probeHi; c++)
                {
                    string hdrFormula = null;
                    try
                    {
                        Microsoft.Office.Interop.Excel.Range hc = sheet.Cells[snap.DataFirstRow, c] as Microsoft.Office.Interop.Excel.Range;
                        hdrFormula = hc != null ? hc.Formula as string : null;
                    }
                    catch { /* ignore */ }
                    if (DimLocatorHelper.IsDimLocator(hdrFormula))
                    {
                        dimColBase = c;
                        break;
                    }
                }
            }
            // Moving DataFirstCol to the locator column narrows the span that the header scan and
            // the cellset fallback work over.
            snap.DataFirstCol = dimColBase;

            if (sheet != null)
            {
                // Counts header cells that are blank in a row; a non-empty cell resets it, so a
                // single blank gap inside the headers is tolerated.
                int emptyRunAhead = 0;
                int probeAhead = dimColBase + 1024;
                // The scan is bounded both by the data range's last column and by 1024 columns
                // past the locator column.
                for (int c = dimColBase; c <= snap.DataLastCol && c <= probeAhead; c++)
                {
                    object monthVal = null;
                    try
                    {
                        Microsoft.Office.Interop.Excel.Range mc = sheet.Cells[snap.MonthHeaderRow, c] as Microsoft.Office.Interop.Excel.Range;
                        monthVal = mc != null ? mc.Value2 : null;
                    }
                    catch { /* ignore */ }
                    // Value2 gives the raw cell value, so numeric headers come through as their
                    // number text.
                    string monthText = monthVal == null ? string.Empty : monthVal.ToString();
                    if (string.IsNullOrEmpty(monthText))
                    {
                        emptyRunAhead++;
                        // Stop after 2+ consecutive empties once we have
                        // at least one member; stop after 64+ without
                        // any member.
                        if (snap.Columns.Count > 0 && emptyRunAhead >= 2)
                        {
                            break;
                        }
                        if (snap.Columns.Count == 0 && emptyRunAhead >= 64)
                        {
                            break;
                        }
                        continue;
                    }

                    emptyRunAhead = 0;
                    // Col is the 1-based sheet column and Member the header text exactly as read.
                    snap.Columns.Add(new ColumnEntry { Col = c, Member = monthText });
                }
                // Cap column range to the contiguous span actually populated.
                if (snap.Columns.Count > 0)
                {
                    // Example: headers in columns 5 to 16 followed by two blanks end the scan at
                    // column 18, and DataLastCol becomes 16.
                    snap.DataLastCol = snap.Columns[snap.Columns.Count - 1].Col;
                }
            }

            // Refine DataRowCount by probing column dimColBase downward until
            // the dim locator formula is missing on 3 consecutive rows.
            if (sheet != null)
            {
                int dimRowBase = snap.DataFirstRow;
                // The downward probe never goes past the data range's last row, and never more
                // than 4096 rows below its first row.
                int probeBelow = Math.Min(snap.DataFirstRow + snap.DataRowCount - 1, snap.DataFirstRow + 4096);
                // Starts at the first row, so the count below is at least 1 even when no locator
                // is found in the column.
                int trueLast = dimRowBase;
                int emptyRunDim = 0;
                for (int r = dimRowBase; r <= probeBelow; r++)
                {
                    string cellFormula = null;
                    try
                    {
                        Microsoft.Office.Interop.Excel.Range cc = sheet.Cells[r, dimColBase] as Microsoft.Office.Interop.Excel.Range;
                        cellFormula = cc != null ? cc.Formula as string : null;
                    }
                    catch { /* cell empty */ }

                    if (DimLocatorHelper.IsDimLocator(cellFormula))
                    {
                        trueLast = r;
                        emptyRunDim = 0;
                    }
                    else
                    {
                        emptyRunDim++;
                        if (emptyRunDim >= 3)
                        {
                            // 3 consecutive cells with no dim locator past
                            // the previous match = end of the populated grid.
                            break;
                        }
                    }
                }

                // Example: locators in rows 10 to 14 and none in 15, 16 and 17 stop the loop at
                // row 17; trueLast is 14, giving 14 - 10 + 1 = 5 rows.
                snap.DataRowCount = trueLast - dimRowBase + 1;
            }

            // The header-row cell left of the locator column holds the row
            // dimension's name.
            string dimFromMarker = null;
            // The column-greater-than-1 check keeps the lookup from addressing a column left of
            // column 1.
            if (sheet != null && dimColBase > 1)
            {
                try
                {
                    Microsoft.Office.Interop.Excel.Range dmc = sheet.Cells[snap.MonthHeaderRow, dimColBase - 1] as Microsoft.Office.Interop.Excel.Range;
                    dimFromMarker = dmc != null && dmc.Value2 != null ? dmc.Value2.ToString() : null;
                }
                catch { /* fall through to next strategy */ }
            }

            // Dimensions shown as report titles cannot lie on either axis, so they are removed
            // from the cube's dimension list below.
            List<string> titleDims = new List<string>();
            if (rpt != null && rpt.Titles != null)
            {
                foreach (Member title in rpt.Titles)
                {
                    if (title != null && !string.IsNullOrEmpty(title.Dimension))
                    {
                        titleDims.Add(title.Dimension);
                    }
                }
            }

            // Derive the dims from the cube's dimensions minus the title dims:
            // the one named by the header marker is the row dimension, and the
            // single remaining one is the column dimension.
            try
            {
                Instance activeInst = null;
                // The instance is looked up by the report's instance name; if it is not found,
                // activeInst stays null and this strategy is skipped.
                if (Instances.Current != null && !string.IsNullOrEmpty(snap.Instance))
                {
                    Instances.Current.TryGetValue(snap.Instance, out activeInst);
                }
                string[] cubeDims = activeInst != null && !string.IsNullOrEmpty(snap.Cube)
                    ? activeInst.CubeDimensions(snap.Cube)
                    : null;
                if (cubeDims != null && cubeDims.Length > 0)
                {
                    // Title names are compared case-insensitively against the cube's dimension
                    // names.
                    var nonTitle = cubeDims.Where(d => !titleDims.Contains(d, StringComparer.OrdinalIgnoreCase)).ToList(); // LINQ
                    // Only a non-title dimension whose name equals the header marker text counts;
                    // if the marker is empty or names no such dimension, markerMatched is null.
                    var markerMatched = nonTitle.FirstOrDefault(d => !string.IsNullOrEmpty(dimFromMarker) && string.Equals(d, dimFromMarker, StringComparison.OrdinalIgnoreCase)); // LINQ
                    if (!string.IsNullOrEmpty(markerMatched))
                    {
                        snap.RowDimension = markerMatched;
                        // The hierarchy is taken to have the same name as its dimension.
                        snap.RowHierarchy = markerMatched;
                    }

                    // Example: cube dimensions Version, Account, Month and Measure, with Version
                    // and Measure as titles and marker text Account, leave notRow as just Month,
                    // which becomes the column dimension.
                    var notRow = nonTitle.Where(d => markerMatched == null || !string.Equals(d, markerMatched, StringComparison.OrdinalIgnoreCase)).ToList(); // LINQ
                    if (notRow.Count == 1)
                    {
                        snap.Dimension = notRow[0];
                        snap.Hierarchy = notRow[0];
                    }
                    else if (nonTitle.Count == 1)
                    {
                        snap.Dimension = nonTitle[0];
                        snap.Hierarchy = nonTitle[0];
                    }
                }
            }
            catch { /* non-fatal */ }

            // Fallback: read a dim locator from the header-row cell above the
            // first data column; if that fails too, use the cellset's column axis.
            if (string.IsNullOrEmpty(snap.Dimension) && sheet != null)
            {
                try
                {
                    // This is the header-row cell above the locator column, so a dimension-bearing
                    // formula there names the column dimension.
                    Microsoft.Office.Interop.Excel.Range firstCell = sheet.Cells[snap.MonthHeaderRow, snap.DataFirstCol] as Microsoft.Office.Interop.Excel.Range;
                    string firstFormula = firstCell != null ? firstCell.Formula as string : null;
                    string dim, hier;
                    if (DimLocatorHelper.TryExtractDimAndHierarchy(firstFormula, out dim, out hier))
                    {
                        snap.Dimension = dim;
                        // An empty hierarchy part in the formula means the hierarchy has the
                        // dimension's name.
                        snap.Hierarchy = string.IsNullOrEmpty(hier) ? dim : hier;
                    }
                }
                catch { /* fall through to cellset fallback */ }
            }

            // Last resort: the cellset axis whose size best matches the data range's width is
            // treated as the column axis.
            if (string.IsNullOrEmpty(snap.Dimension) && af.Cellset != null && af.Cellset.Axes != null && af.Cellset.Axes.Length > 0)
            {
                Axis col, row;
                AfColumnHelper.PickAxes(af, out col, out row);
                if (col != null && col.Hierarchies != null && col.Hierarchies.Length > 0 && col.Tuples != null && col.Tuples.Length > 0)
                {
                    // The first hierarchy whose members change across tuples is the one that
                    // varies from column to column; when none varies, the first hierarchy is used.
                    int outerIdx = FindOuterHierarchyIndex(col);
                    if (outerIdx < 0)
                    {
                        outerIdx = 0;
                    }

                    Hierarchy outerH = col.Hierarchies[outerIdx];
                    snap.Dimension = outerH != null && outerH.Dimension != null ? outerH.Dimension.Name : null;
                    snap.Hierarchy = outerH != null ? outerH.Name : snap.Dimension;

                    // Columns are synthesised from tuples only when the header-row scan found
                    // nothing, so labels read from the sheet always take priority.
                    if (snap.Columns.Count == 0)
                    {
                        int rows = col.Tuples.Length;
                        int totalCols = snap.DataLastCol - snap.DataFirstCol + 1;
                        // Example: 24 tuples over a 12-column span yields 12 entries, assigned to
                        // columns DataFirstCol through DataFirstCol + 11 in tuple order.
                        int n = Math.Min(rows, totalCols);
                        List<ColumnEntry> cs = new List<ColumnEntry>();
                        for (int i = 0; i < n; i++)
                        {
                            Tuple t = col.Tuples[i];
                            if (t != null && t.Members != null && outerIdx < t.Members.Length)
                            {
                                cs.Add(new ColumnEntry { Col = snap.DataFirstCol + i, Member = t.Members[outerIdx].Name });
                            }
                        }

                        snap.Columns.AddRange(cs);
                    }
                }
            }

            // This is the only failure after the data range was found; every strategy above has
            // failed to name a dimension.
            if (string.IsNullOrEmpty(snap.Dimension))
            {
                snap.Error = "could not determine the AF column dimension from any dim locator, cube metadata, or cellset";
                return snap;
            }

            // Ok only guarantees a dimension; Columns may still be empty, for example when no
            // header text was found and the cellset fallback did not run.
            snap.Ok = true;
            return snap;
        }

        /// <summary>
        /// Reads the dimension and hierarchy names of the axis's varying hierarchy and appends each
        /// tuple's non-empty member name for that hierarchy to the caller's list, without clearing
        /// it first. It does nothing when the axis has no hierarchies or tuples.
        /// </summary>
        private static void ReadAxisMembers(Axis axis, out string dimension, out string hierarchy, List<string> members)
        {
            dimension = null;
            hierarchy = null;
            if (axis == null || axis.Hierarchies == null || axis.Hierarchies.Length == 0 || axis.Tuples == null)
            {
                return;
            }

            int idx = FindOuterHierarchyIndex(axis);
            if (idx < 0)
            {
                idx = 0;
            }

            Hierarchy h = axis.Hierarchies[idx];
            dimension = h != null && h.Dimension != null ? h.Dimension.Name : null;
            hierarchy = h != null ? h.Name : dimension;
            foreach (Tuple t in axis.Tuples)
            {
                if (t != null && t.Members != null && idx < t.Members.Length)
                {
                    string name = t.Members[idx].Name;
                    if (!string.IsNullOrEmpty(name))
                    {
                        members.Add(name);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the index of the first hierarchy on the axis whose members
        /// vary across tuples, or -1 when none does.
        /// </summary>
        private static int FindOuterHierarchyIndex(Axis axis)
        {
            int count = axis.Hierarchies.Length;
            for (int i = 0; i < count; i++)
            {
                // Example: tuples (Actual, Jan) and (Actual, Feb) give only one distinct name at
                // index 0, but Jan then Feb at index 1, so the method returns 1; a single-tuple
                // axis always returns -1.
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (Tuple t in axis.Tuples)
                {
                    if (t != null && t.Members != null && i < t.Members.Length)
                    {
                        // A null member name is counted as the empty string, so null and empty are
                        // treated as the same member.
                        seen.Add(t.Members[i].Name ?? string.Empty);
                        if (seen.Count > 1)
                        {
                            return i;
                        }
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Builds a picture of the Active Form's row axis: locator column and first locator row,
        /// the span of locator columns, the row labels in the column to the left, and the row
        /// dimension. On failure Error is set and Ok stays false; callers must check Ok before
        /// using the geometry.
        /// </summary>
        public static RowAxisSnapshot SnapshotRowAxis(ActiveForm af)
        {
            RowAxisSnapshot snap = new RowAxisSnapshot();
            if (af == null)
            {
                snap.Error = "af is null";
                return snap;
            }

            TM1RptView rpt = af.TM1RptView;
            snap.Instance = rpt != null ? rpt.Instance : null;
            snap.Cube = rpt != null ? rpt.Cube : null;

            Microsoft.Office.Interop.Excel.Range dataRange = af.TM1RptDataRange;
            if (dataRange == null)
            {
                snap.Error = "AF TM1RptDataRange was null - the active worksheet does not appear to be an AF sheet";
                return snap;
            }

            int dataFirstRow = dataRange.Row;
            // DataLastRow is taken from the data range as is and is not refined by scanning,
            // unlike the column snapshot's row count.
            int dataLastRow = dataRange.Row + dataRange.Rows.Count - 1;
            int dataFirstCol = dataRange.Column;
            int dataLastCol = dataRange.Column + dataRange.Columns.Count - 1;

            Worksheet sheet = null;
            try
            {
                sheet = dataRange.Worksheet;
                snap.SheetName = sheet.Name;
            }
            catch { /* non-fatal */ }

            // Sideways probes stop 256 columns past the data range's first column, and the search
            // for the first locator row stops 4096 rows down.
            int rowProbeHi = Math.Min(dataLastCol, dataFirstCol + 256);
            int dataFirstRowHigh = Math.Min(dataLastRow, dataFirstRow + 4096);

            int dataBeginCol = dataFirstCol;
            if (sheet != null)
            {
                // Finds the leftmost locator column in the data range's first row; this search is
                // the same as the one in SnapshotColumnAxis.
                for (int c = dataFirstCol; c <= rowProbeHi; c++)
                {
                    string candidateFormula = null;
                    try
                    {
                        Microsoft.Office.Interop.Excel.Range cand = sheet.Cells[dataFirstRow, c] as Microsoft.Office.Interop.Excel.Range;
                        candidateFormula = cand != null ? cand.Formula as string : null;
                    }
                    catch { /* ignore */ }
                    if (DimLocatorHelper.IsDimLocator(candidateFormula))
                    {
                        dataBeginCol = c;
                        break;
                    }
                }
            }

            int dataBeginRow = dataFirstRow;
            if (sheet != null)
            {
                // Finds the first row in the locator column that holds a locator, skipping any
                // rows at the top of the data range that do not.
                for (int optRow = dataFirstRow; optRow <= dataFirstRowHigh; optRow++)
                {
                    string candidateFormula = null;
                    try
                    {
                        Microsoft.Office.Interop.Excel.Range cand = sheet.Cells[optRow, dataBeginCol] as Microsoft.Office.Interop.Excel.Range;
                        candidateFormula = cand != null ? cand.Formula as string : null;
                    }
                    catch { /* ignore */ }
                    if (DimLocatorHelper.IsDimLocator(candidateFormula))
                    {
                        dataBeginRow = optRow;
                        break;
                    }
                }
            }

            // Row labels sit one column left of the locator column; if the locator is in column 1
            // this becomes 0, which is rejected at the end.
            snap.HeaderCol = dataBeginCol - 1;
            snap.DataFirstRow = dataBeginRow;
            snap.DataLastRow = dataLastRow;
            snap.DataFirstCol = dataBeginCol;

            // Defaults to the locator column itself if nothing further to the right holds a
            // locator.
            int effLastCol = dataBeginCol;
            int emptyRunHi = 0;
            if (sheet != null)
            {
                for (int c = dataBeginCol; c <= rowProbeHi; c++)
                {
                    string widenFormula = null;
                    try
                    {
                        Microsoft.Office.Interop.Excel.Range widenCell = sheet.Cells[dataBeginRow, c] as Microsoft.Office.Interop.Excel.Range;
                        widenFormula = widenCell != null ? widenCell.Formula as string : null;
                    }
                    catch { /* ignore */ }
                    // Each locator extends the span and resets the gap count; three non-locator
                    // cells in a row end the widening.
                    if (DimLocatorHelper.IsDimLocator(widenFormula))
                    {
                        effLastCol = c;
                        emptyRunHi = 0;
                    }
                    else
                    {
                        emptyRunHi++;
                        if (emptyRunHi >= 3)
                        {
                            break;
                        }
                    }
                }
            }
            snap.DataLastCol = effLastCol;

            // Row labels are read down the header column starting at the first locator row.
            if (sheet != null && snap.HeaderCol >= 1)
            {
                int emptyRunRows = 0;
                int scanHi = dataBeginRow + 4096;
                for (int r = dataBeginRow; r <= dataLastRow && r <= scanHi; r++)
                {
                    object v = null;
                    try
                    {
                        Microsoft.Office.Interop.Excel.Range cell = sheet.Cells[r, snap.HeaderCol] as Microsoft.Office.Interop.Excel.Range;
                        v = cell != null ? cell.Value2 : null;
                    }
                    catch { /* ignore */ }
                    string text = v == null ? string.Empty : v.ToString();
                    if (string.IsNullOrEmpty(text))
                    {
                        emptyRunRows++;
                        // Once a label has been seen, two blank rows end the list; before any
                        // label, up to 64 blank rows are skipped.
                        if (snap.Rows.Count > 0 && emptyRunRows >= 2) break;
                        if (snap.Rows.Count == 0 && emptyRunRows >= 64) break;
                        continue;
                    }
                    emptyRunRows = 0;
                    snap.Rows.Add(new RowEntry { Row = r, Member = text });
                }
            }

            if (sheet != null && snap.HeaderCol >= 1)
            {
                try
                {
                    Microsoft.Office.Interop.Excel.Range headerCell = sheet.Cells[dataBeginRow, snap.HeaderCol] as Microsoft.Office.Interop.Excel.Range;
                    string headerFormula = headerCell != null ? headerCell.Formula as string : null;
                    string colDim;
                    string colHier;
                    // A dimension locator in the first label cell names the row dimension
                    // directly.
                    bool hasRowDim = DimLocatorHelper.TryExtractDimAndHierarchy(headerFormula, out colDim, out colHier);
                    if (hasRowDim)
                    {
                        snap.Dimension = colDim;
                        snap.Hierarchy = string.IsNullOrEmpty(colHier) ? colDim : colHier;
                    }
                }
                catch { /* primary fallback - proceed */ }
            }

            // Cube fallback: the row dimension is taken to be a non-title cube dimension other
            // than the column dimension.
            if (string.IsNullOrEmpty(snap.Dimension))
            {
                try
                {
                    // This re-reads the sheet through the column snapshot; only its Dimension is
                    // used, as the dimension to exclude.
                    AfColumnHelper.ColumnAxisSnapshot csnap = AfColumnHelper.SnapshotColumnAxis(af);

                    List<string> titleDims = new List<string>();
                    if (rpt != null && rpt.Titles != null)
                    {
                        foreach (Member t in rpt.Titles)
                        {
                            if (t != null && !string.IsNullOrEmpty(t.Dimension))
                            {
                                titleDims.Add(t.Dimension);
                            }
                        }
                    }

                    Instance inst = null;
                    if (Instances.Current != null && !string.IsNullOrEmpty(snap.Instance))
                    {
                        Instances.Current.TryGetValue(snap.Instance, out inst);
                    }
                    string[] cubeDims = inst != null && !string.IsNullOrEmpty(snap.Cube)
                        ? inst.CubeDimensions(snap.Cube)
                        : null;

                    if (cubeDims != null && cubeDims.Length > 0)
                    {
                        var unknownCubeDims = cubeDims.Where(d => !titleDims.Contains(d, StringComparer.OrdinalIgnoreCase)) // LINQ
                                                        .ToList();
                        string hintedCandidate = csnap != null ? csnap.Dimension : null;
                        // Picks the first non-title dimension not equal to the column dimension;
                        // if the column snapshot found none, the first non-title dimension is
                        // taken.
                        string hintMatch = unknownCubeDims
                            .FirstOrDefault(d => hintedCandidate == null || !string.Equals(d, hintedCandidate, StringComparison.OrdinalIgnoreCase));
                        if (!string.IsNullOrEmpty(hintMatch))
                        {
                            snap.Dimension = hintMatch;
                            snap.Hierarchy = hintMatch;
                        }
                    }
                }
                catch { /* non-fatal */ }
            }

            // The dimension check runs before the header column check, so a missing dimension is
            // reported first even when there is also no header column.
            if (string.IsNullOrEmpty(snap.Dimension))
            {
                snap.Error = "could not determine the AF row dimension from any dim locator or cube metadata";
                return snap;
            }

            // With HeaderCol 0 the label scan and locator read above were skipped, and the
            // snapshot is rejected even if cube metadata supplied a dimension.
            if (snap.HeaderCol < 1)
            {
                snap.Error = "no free header column found left of the AF data range";
                return snap;
            }

            snap.Ok = true;
            return snap;
        }

        public class ColumnAxisSnapshot
        {
            public bool Ok;
            public string Error;
            public string Dimension;
            public string Hierarchy;
            public string Instance;
            public string Cube;
            /// <summary>
            /// Sheet row directly above the first data row, where the column member labels are
            /// read.
            /// </summary>
            public int MonthHeaderRow;
            public int DataFirstRow;
            /// <summary>
            /// After the downward probe, counts rows from DataFirstRow through the last row that
            /// holds a locator, and is at least 1.
            /// </summary>
            public int DataRowCount;
            /// <summary>
            /// Reset to the leftmost locator column when one is found, otherwise the data range's
            /// first column.
            /// </summary>
            public int DataFirstCol;
            /// <summary>
            /// Trimmed to the last populated header column when any header was found.
            /// </summary>
            public int DataLastCol;
            public string SheetName;
            /// <summary>
            /// Set only when the header marker names a non-title cube dimension; RowHierarchy then
            /// carries the same name.
            /// </summary>
            public string RowDimension;
            public string RowHierarchy;
            public List<ColumnEntry> Columns = new List<ColumnEntry>();
            public List<string> RowMembers = new List<string>();
        }

        public class ColumnEntry
        {
            public int Col;
            public string Member;
        }

        public class RowAxisSnapshot
        {
            public bool Ok;
            public string Error;
            public string Dimension;
            public string Hierarchy;
            public string Instance;
            public string Cube;
            /// <summary>
            /// Column left of the locator column that holds the row labels; 0 means there is no
            /// such column.
            /// </summary>
            public int HeaderCol;
            public int DataFirstRow;
            /// <summary>
            /// Last row of the data range as reported by the sheet, not trimmed to the populated
            /// rows.
            /// </summary>
            public int DataLastRow;
            public int DataFirstCol;
            /// <summary>
            /// Rightmost column in the first locator row that still holds a locator before a run of
            /// three gaps.
            /// </summary>
            public int DataLastCol;
            public string SheetName;
            public List<RowEntry> Rows = new List<RowEntry>();
        }

        public class RowEntry
        {
            public int Row;
            public string Member;
        }

        public class AxisTarget
        {
            /// <summary>
            /// Elements of the hierarchy in the order returned by the server.
            /// </summary>
            public Pelbedex.TM1.API.Element[] Ordered;
            /// <summary>
            /// Case-insensitive map from every element name and every non-empty
            /// attribute value to the element's 0-based position in <see cref="Ordered"/>.
            /// </summary>
            public System.Collections.Generic.Dictionary<string, int> OrderOf;
            /// <summary>
            /// Canonical element name of the resolved target.
            /// </summary>
            public string Element;
            /// <summary>
            /// Label to show for the target, following the labelling used by
            /// the existing members (name or attribute value).
            /// </summary>
            public string DisplayLabel;
            /// <summary>
            /// Position of the target in <see cref="Ordered"/>.
            /// </summary>
            public int NewOrder;
        }

        /// <summary>
        /// Outcome of <see cref="AfColumnHelper.ResolveAxisTargetAsync"/>: exactly
        /// one of <see cref="Target"/>, <see cref="Error"/> or <see cref="Ambiguous"/>
        /// is set.
        /// </summary>
        public class AxisResolveResult
        {
            public AxisTarget Target;
            public string Error;
            public Newtonsoft.Json.Linq.JObject Ambiguous;
        }

        /// <summary>
        /// Turns a requested element text into a position within the hierarchy. It returns a Target
        /// on success, an Ambiguous payload when the resolver ranks candidates but cannot pick one,
        /// or an Error string. The text is matched first by exact name or attribute value,
        /// case-insensitively, and only then through ResolveElementTool's strategies, with
        /// existingMembers serving both as resolver hints and as the labelling style for the
        /// result. toolName appears only in the ambiguity instructions.
        /// </summary>
        public static async System.Threading.Tasks.Task<AxisResolveResult> ResolveAxisTargetAsync(Instance instance, string dimension, string hierarchy, System.Collections.Generic.IReadOnlyList<string> existingMembers, string element, string toolName)
        {
            AxisResolveResult r = new AxisResolveResult();

            // Step 1 - GET live hierarchy elements

            Pelbedex.TM1.API.Element[] order;
            try
            {
                Pelbedex.TM1.API.Element[] elements = await instance.GetHierarchyElements(dimension, hierarchy);
                // A null response is treated as an empty hierarchy, so lookups below find nothing
                // instead of failing.
                order = elements ?? new Pelbedex.TM1.API.Element[0];
            }
            catch (Exception exGet)
            {
                // A failed fetch ends resolution at once; the exception message is passed on
                // inside the error text.
                r.Error = "[STEP 1B MODIFIER-ERROR --CODE=DIMENSION_FETCH_FAIL--ELEMENT=" + dimension + "--DETAIL=" + exGet.Message;
                return r;
            }

            // Build the shared 2-key lookup. Name AND every Attributes
            // value (caption, etc.) all point at the same 0-based position;
            // names win over attribute values.
            var orderOf = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
            // Attribute values are indexed first, with the lowest position winning when several
            // elements share a value; the name pass then overwrites. Example: if element 4000 has
            // caption Revenue and another element is named Revenue, Revenue maps to the latter.
            for (int i = 0; i < order.Length; i++)
            {
                Pelbedex.TM1.API.Element oe = order[i];
                if (oe == null)
                {
                    continue;
                }
                if (oe.Attributes != null)
                {
                    foreach (System.Collections.Generic.KeyValuePair<string, string> kv in oe.Attributes)
                    {
                        if (!string.IsNullOrEmpty(kv.Value) && !orderOf.ContainsKey(kv.Value))
                        {
                            orderOf[kv.Value] = i;
                        }
                    }
                }
            }
            // Writing names unconditionally in a second pass is what makes a name outrank any
            // attribute value that equals it.
            for (int i = 0; i < order.Length; i++)
            {
                Pelbedex.TM1.API.Element oe = order[i];
                if (oe != null && !string.IsNullOrEmpty(oe.Name))
                {
                    orderOf[oe.Name] = i;
                }
            }

            // Step 2 - RUN RESOLVER when the element is not a known name or attribute value
            string openingDescAccount = element;
            // An exact name or attribute match skips the resolver entirely, and the label keeps
            // the requested text until the labelling step below.
            if (!orderOf.ContainsKey(element))
            {
                // Existing axis members, without blanks and without case-insensitive duplicates,
                // are given to the resolver as hints.
                System.Collections.Generic.List<string> uniqueHints = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Where(existingMembers, m => !string.IsNullOrEmpty(m)), System.StringComparer.OrdinalIgnoreCase)); // LINQ

                ResolveElementTool.ResolutionOutcome resolution;
                try
                {
                    // The resolver is run against this one dimension and hierarchy only; any
                    // exception it throws becomes an error result.
                    resolution = await ResolveElementTool.RunStrategies(
                        instance,
                        new[] { new ResolveElementTool.ResolveTarget(dimension, hierarchy, uniqueHints, null) },
                        element);
                }
                catch (Exception exRes)
                {
                    r.Error = "[STEP 1B UNEXPECTED-ERROR --CODE=RESOLVER_EXCEPTION--REQUESTED=" + element + "--DETAIL=" + exRes.Message;
                    return r;
                }

                // AutoPick names a single confident choice; the requested text is replaced by that
                // element name.
                if (!string.IsNullOrEmpty(resolution.AutoPick))
                {
                    element = resolution.AutoPick;
                    ResolutionCandidate top = System.Linq.Enumerable.FirstOrDefault(resolution.Ranked, c => string.Equals(c.Element, element, System.StringComparison.OrdinalIgnoreCase)); // LINQ
                    // The label uses the caption of the ranked candidate with the picked name, or
                    // the picked name itself when there is no such candidate or it has no caption.
                    string autoDisplayLabel = top != null && !string.IsNullOrEmpty(top.Caption) ? top.Caption : element;
                    openingDescAccount = autoDisplayLabel;
                }
                else
                {
                    // Candidates without an auto-pick are returned for the caller to choose from,
                    // rather than guessing.
                    if (resolution.Ranked.Count > 0)
                    {
                        // Only the top five ranked candidates are sent, with scores rounded to
                        // three decimals.
                        JArray candArr = new JArray(
                            System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(resolution.Ranked, 5), c => new JObject {
                                [ResolveElementTool.K_ELEMENT] = c.Element,
                                [ResolveElementTool.K_CAPTION] = c.Caption,
                                [ResolveElementTool.K_SCORE] = System.Math.Round(c.Score, 3),
                                [ResolveElementTool.K_REASON] = c.Reason
                            })); // LINQ

                        r.Ambiguous = new JObject {
                            [ResolveElementTool.K_STATUS] = ResolveElementTool.STATUS_AMBIGUOUS,
                            [ResolveElementTool.K_DIMENSION] = dimension,
                            [ResolveElementTool.K_REQUEST] = element,
                            [ResolveElementTool.K_CANDIDATES] = candArr,
                            [ResolveElementTool.K_INSTRUCTIONS] = "[AMBIGUITY RESOLVER] Multiple in-tree members share this identifier. Pick the correct element.Name from candidates[] and re-issue the " + toolName + " call with element = that exact name, or re-issue with an explicit dimension hint that disambiguates."
                        };
                        return r;
                    }

                    // No candidates at all means the requested text matches nothing in the
                    // hierarchy.
                    r.Error = "[STEP 1B MODIFIER-ERROR --ELEMENT=" + element
                              + "--CODE=MEMBER_EMPTY--DIMENSION=" + dimension + " <<END_OF_ERROR>>]\n";
                    return r;
                }

                resolution = null;
            }

            int newOrder;
            // An auto-picked name can still be missing from the index, for example when it is
            // absent from the fetched elements, which gives NOT_IN_SLICER.
            if (!orderOf.TryGetValue(element, out newOrder))
            {
                r.Error = "[STEP 1B MODIFIER-ERROR --ELEMENT=" + element
                          + "--CODE=NOT_IN_SLICER--DIMENSION=" + dimension + " <<END_OF_ERROR>>]\n";
                return r;
            }

            // Step 3 - label the target the way the existing members are labelled:
            // by name when an existing member matches by name, otherwise by the
            // attribute whose value an existing member matches.
            try
            {
                // captionKey records the attribute under which an existing member's label was
                // found; matchedByName records that labels are element names.
                string captionKey = null;
                bool matchedByName = false;
                foreach (string hint in existingMembers)
                {
                    int hintPos;
                    // The first existing member that resolves decides the style; members that
                    // resolve but match neither by name nor by any attribute value are passed
                    // over.
                    if (!string.IsNullOrEmpty(hint) && orderOf.TryGetValue(hint, out hintPos) && hintPos >= 0 && hintPos < order.Length)
                    {
                        Pelbedex.TM1.API.Element he = order[hintPos];
                        if (he != null)
                        {
                            // Because names overwrite attribute values in the index, a hint equal
                            // to its element's name always stops the scan with name labelling.
                            if (string.Equals(he.Name, hint, System.StringComparison.OrdinalIgnoreCase))
                            {
                                matchedByName = true;
                                break;
                            }
                            if (he.Attributes != null)
                            {
                                foreach (System.Collections.Generic.KeyValuePair<string, string> kv in he.Attributes)
                                {
                                    if (!string.IsNullOrEmpty(kv.Value) && string.Equals(kv.Value, hint, System.StringComparison.OrdinalIgnoreCase))
                                    {
                                        captionKey = kv.Key;
                                        break;
                                    }
                                }
                            }
                            if (captionKey != null)
                            {
                                break;
                            }
                        }
                    }
                }

                Pelbedex.TM1.API.Element targetElement = newOrder >= 0 && newOrder < order.Length ? order[newOrder] : null;
                if (matchedByName && targetElement != null && !string.IsNullOrEmpty(targetElement.Name))
                {
                    // Example: existing labels 4000 and 5000 are element names, so a target
                    // reached through the alias Revenue is shown by its name.
                    openingDescAccount = targetElement.Name;
                }
                else
                {
                    string captionValue;
                    if (captionKey != null && targetElement != null && targetElement.Attributes != null && targetElement.Attributes.TryGetValue(captionKey, out captionValue) && !string.IsNullOrEmpty(captionValue))
                    {
                        // Example: existing labels are Caption values, so the target is shown by
                        // its own Caption; if that value is empty, the label set earlier is kept.
                        openingDescAccount = captionValue;
                    }
                }
            }
            catch { /* non-fatal */ }

            // Element is the canonical name at the resolved position, falling back to the matched
            // text only when that element or its name is missing.
            r.Target = new AxisTarget
            {
                Ordered = order,
                OrderOf = orderOf,
                Element = order[newOrder] != null && !string.IsNullOrEmpty(order[newOrder].Name) ? order[newOrder].Name : element,
                DisplayLabel = openingDescAccount,
                NewOrder = newOrder
            };
            return r;
        }
    }
}
