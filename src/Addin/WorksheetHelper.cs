/*
 * Lays a query-driven input form into a worksheet, takes a snapshot first so a failed refresh can
 * be rolled back, and later checks the rebuilt form and computes a text fingerprint of it.
 * RefreshMdxForm drives a refresh in this order: it refuses the sheet or checks for overlap, takes
 * a snapshot with CaptureState, resizes the block with ResizeRows, clears it with ClearOldTitles,
 * then calls WriteForm, EnsureMarkers and possibly ExtendShadow; any exception replays the
 * snapshot through RestoreState. All the steps find their areas through workbook names read by
 * GetNamedRangeMap, so the order in which names are created and deleted matters. Mutating entry
 * points turn off Excel events, and sometimes screen updating, and restore the saved flags in
 * finally blocks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using Excel = Microsoft.Office.Interop.Excel;
using App.ButtonMigration;
using Pelbedex.TM1;
using Pelbedex.TM1.ActiveFormV2;
using Pelbedex.TM1.API;
using Pelbedex.TM1.AI.Tools.MdxForm;

namespace Addin
{
    internal static class WorksheetHelper
    {
        public const int RowLimit = 500;
        /// <summary>
        /// The workbook is resolved through MdxFormSink by key and the sheet is taken by name from
        /// its Worksheets collection, so an unknown sheet name surfaces as an exception from the
        /// indexer rather than as null.
        /// </summary>
        public static Excel.Worksheet GetWorksheet(Excel.Application Application, string WorkbookKey, string SheetName)
        {
            Excel.Workbook workbook = MdxFormSink.Workbook(Application, WorkbookKey);
            return (Excel.Worksheet)workbook.Worksheets[SheetName];
        }
        /// <summary>
        /// True when any name reported for the sheet by MdxFormLocator starts with the KI text,
        /// ignoring case; RefreshMdxForm refuses to touch such a sheet.
        /// </summary>
        public static bool HasMdxForm(Excel.Worksheet Sheet)
        {
            return MdxFormLocator.SheetNames(Sheet).Keys.Any(name => name.StartsWith(Localization.Messages.KI(), StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Returns null for a sheet whose contents are unprotected, otherwise a message built
        /// around the sheet name; callers treat any non-null result as an error to return
        /// unchanged.
        /// </summary>
        public static string GetProtectedSheetMarker(Excel.Worksheet Sheet)
        {
            return !Sheet.ProtectContents ? null : Localization.Messages.TP() + Sheet.Name + Localization.Messages.Tp();
        }
        /// <summary>
        /// Builds a case-insensitive map from short name to range for the workbook names that start
        /// with the TQ text and point at this sheet; lookups by other prefixes only find names that
        /// also pass this filter.
        /// </summary>
        public static Dictionary<string, Excel.Range> GetNamedRangeMap(Excel.Worksheet Sheet)
        {
            Dictionary<string, Excel.Range> result = new Dictionary<string, Excel.Range>(StringComparer.OrdinalIgnoreCase);
            foreach (Excel.Name name in ((Excel.Workbook)Sheet.Parent).Names)
            {
                // A null name falls back to the Z text so that LastIndexOf and Substring below
                // have a string to work on.
                string refersTo = name.Name ?? Localization.Messages.Z();
                // LastIndexOf gives -1 when there is no '!', so the whole name is kept;
                // "Sheet1!Abc" becomes "Abc".
                string shortName = refersTo.Substring(refersTo.LastIndexOf('!') + 1);
                if (!shortName.StartsWith(Localization.Messages.TQ(), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                Excel.Range r;
                try
                {
                    r = name.RefersToRange;
                }
                catch
                {
                    // Names whose RefersToRange cannot be read, such as those holding constants or
                    // broken references, are skipped rather than failing the scan.
                    continue;
                }
                // The sheet is matched by name. For duplicate short names the first one seen wins,
                // unless a later full name contains the Ia text, in which case that later name
                // overwrites it.
                if (r != null && r.Worksheet.Name == Sheet.Name && (!result.ContainsKey(shortName) || refersTo.Contains(Localization.Messages.Ia())))
                {
                    result[shortName] = r;
                }
            }
            return result;
        }
        /// <summary>
        /// Returns null on success or a message on failure. PriorState carries the snapshot that a
        /// caller can later pass to RestoreState, and UnsavedPriorData tells the caller whether the
        /// sheet was already modified. Measures supplies the workbook key (CubeName), the sheet
        /// name (ViewName) and the body area name (RowAxis).
        /// </summary>
        public static string RefreshMdxForm(Excel.Application Application, SliceState Measures, SliceState Titles, List<string[]> Data, string[] Attaches, out SheetData PriorState, out bool UnsavedPriorData)
        {
            PriorState = null;
            UnsavedPriorData = false;
            Excel.Worksheet worksheet = GetWorksheet(Application, Measures.CubeName, Measures.ViewName);
            if (HasMdxForm(worksheet))
            {
                return Localization.Messages.Tq();
            }

            // A protected sheet returns its marker message before anything on the sheet has
            // changed.
            if (GetProtectedSheetMarker(worksheet) is string locked)
            {
                return locked;
            }

            // The planned geometry comes from Titles plus the number of data rows; zero is used
            // when Data is null.
            GridMetrics titlesPlan = GridMetrics.Create(Titles, Measures.RowOffset, Measures.RowLimit, Data != null ? Data.Count : 0);
            // The locator cache is dropped before any names change, so later lookups see the new
            // layout.
            MdxFormLocator.Invalidate();

            // The saved flags are restored in finally, which also covers the early return for
            // occupied cells below.
            bool savedEnableEvents = Application.EnableEvents;
            bool savedScreenUpdating = Application.ScreenUpdating;
            Application.EnableEvents = false;
            Application.ScreenUpdating = false;
            try
            {
                // Set before the first change to the sheet. Every later exit therefore reports
                // true, including the occupied-cells message, which comes after the body areas
                // have been cleared but before a snapshot exists.
                UnsavedPriorData = true;
                ClearBodyAreas(worksheet, Measures.RowAxis);
                // Row count of the current block, counted inclusively: with RowOffset 10 and
                // ColumnOffset 14, n is 5.
                int n = Measures.ColumnOffset - Measures.RowOffset + 1;
                // Used as a column bound: with ColumnLimit 6 and RowLimit 8 it is 9, so columns 1
                // to 9 belong to the current layout.
                int titlesLastRow = Math.Max(Measures.ColumnLimit, Measures.RowLimit + 1);
                // When the plan reaches past that column, any non-blank cell in the extra columns
                // of the block rows aborts the refresh, and the message names the column letter
                // and the blocking address.
                if (titlesPlan.MaxRowSpan() > titlesLastRow)
                {
                    Excel.Range occupied = worksheet.Range[worksheet.Cells[Measures.RowOffset, titlesLastRow + 1], worksheet.Cells[Measures.ColumnOffset, titlesPlan.MaxRowSpan()]];
                    if (Application.WorksheetFunction.CountA(occupied) > 0)
                    {
                        return Localization.Messages.TR() + ColumnLetter(titlesPlan.MaxRowSpan()) + Localization.Messages.Tr() + occupied.get_Address(false, false, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing) + Localization.Messages.TS();
                    }
                }
                // The snapshot is taken before ResizeRows, so it records the original n rows and
                // every column up to the wider of the old and planned spans.
                PriorState = CaptureState(Application, worksheet, Measures, n, Math.Max(titlesLastRow, titlesPlan.MaxRowSpan()));
                // Inserts or deletes rows under RowOffset so that the block height goes from n to
                // the planned height.
                ResizeRows(worksheet, Measures.RowOffset, n, titlesPlan.WidthAfterOffset());
                // The existing layout is measured from Measures with no data rows. When it matches
                // the plan in every count, sameExtent keeps the cells inside the old span and
                // copies their formatting instead of applying the default colors.
                GridMetrics titlesInSheet = GridMetrics.Create(Measures, Measures.RowOffset, Measures.RowLimit, 0);
                bool sameExtent = titlesInSheet.HeaderCount == titlesPlan.HeaderCount &&
                                  titlesInSheet.RowCount == titlesPlan.RowCount &&
                                  titlesInSheet.ColumnCount == titlesPlan.ColumnCount &&
                                  n == titlesPlan.WidthAfterOffset();
                ClearOldTitles(worksheet, titlesPlan, Math.Max(titlesLastRow, titlesPlan.MaxRowSpan()), sameExtent);
                WriteForm(worksheet, Titles, titlesPlan, Data, Attaches, sameExtent);
                // HasHeader is true only when EnsureMarkers created the marker names in this call,
                // which tells RestoreState to delete them on rollback.
                PriorState.HasHeader = EnsureMarkers(worksheet, titlesPlan);
                // Read after EnsureMarkers, which may have moved titlesPlan.Offset.
                PriorState.FirstRow = titlesPlan.Offset;
                // When the markers already existed, the existing shadow is stretched to the new
                // column span instead.
                if (!PriorState.HasHeader)
                {
                    ExtendShadow(worksheet, titlesPlan.Indent, titlesPlan.RowCount, titlesPlan.MinRowSpan());
                }
                return null;
            }
            catch (Exception ex)
            {
                // Rollback is attempted only if the snapshot was taken. A rollback failure is
                // added to the message, and PriorState is cleared so the caller cannot replay it a
                // second time.
                string message = Localization.Messages.Ts() + ex.Message;
                if (PriorState != null)
                {
                    try
                    {
                        // FinalizePreflight is false here, so no MdxFormSink rebuild follows the
                        // rollback.
                        RestoreState(Application, PriorState, false);
                    }
                    catch (Exception ex2)
                    {
                        message += Localization.Messages.TT() + ex2.Message + Localization.Messages.Tt();
                    }
                }
                PriorState = null;
                return message;
            }
            finally
            {
                Application.EnableEvents = savedEnableEvents;
                Application.ScreenUpdating = savedScreenUpdating;
            }
        }
        /// <summary>
        /// Writes a fresh form block at the given geometry, with no overlap check, no snapshot and
        /// no rollback. The block always gets the default colors because SameExtent is false. Only
        /// events are switched off; screen updating is left as it is.
        /// </summary>
        public static GridMetrics CreateFormBlock(Excel.Application Application, Excel.Worksheet Sheet, int oldTitlesLastRow, int oldBodyFirstRow, SliceState PlanMeasures, List<string[]> Data, string[] Attaches)
        {
            GridMetrics titleGeometry = GridMetrics.Create(PlanMeasures, oldTitlesLastRow, oldBodyFirstRow, Data != null ? Data.Count : 0);
            bool savedEnableEvents = Application.EnableEvents;
            Application.EnableEvents = false;
            try
            {
                WriteForm(Sheet, PlanMeasures, titleGeometry, Data, Attaches, false);
                // EnsureMarkers returns false when the marker names already exist; only then is
                // the existing shadow widened to this block.
                if (!EnsureMarkers(Sheet, titleGeometry))
                {
                    ExtendShadow(Sheet, titleGeometry.Indent, titleGeometry.RowCount, titleGeometry.MinRowSpan());
                }
                return titleGeometry;
            }
            finally
            {
                Application.EnableEvents = savedEnableEvents;
            }
        }
        /// <summary>
        /// Undoes a block written by CreateFormBlock or WriteForm. It clears the areas that depend
        /// on the body names, deletes both names, wipes the block rectangle from Offset/Indent to
        /// TotalWidth/MaxRowSpan, and unhides the row that WriteForm hid.
        /// </summary>
        public static void ClearFormBlock(Excel.Application Application, Excel.Worksheet Sheet, GridMetrics Measures, string BodyAreaName)
        {
            bool savedEnableEvents = Application.EnableEvents;
            Application.EnableEvents = false;
            try
            {
                ClearBodyAreas(Sheet, BodyAreaName);
                string[] transientAreaNames = new string[]
                {
                    Localization.Messages.cT() + BodyAreaName,
                    Localization.Messages.ek() + BodyAreaName
                };
                for (int i = 0; i < transientAreaNames.Length; i++)
                {
                    try
                    {
                        // Names.Item throws for a missing name; the exception is swallowed so that
                        // an absent name is not an error.
                        Sheet.Names.Item(transientAreaNames[i], Type.Missing, Type.Missing).Delete();
                    }
                    catch
                    { }
                }
                Sheet.Range[Sheet.Cells[Measures.Offset, Measures.Indent], Sheet.Cells[Measures.TotalWidth(), Measures.MaxRowSpan()]].Clear();
                // Column 1 of the last block row lies outside the rectangle when Indent is greater
                // than 1, so the formula that WriteForm puts there is cleared separately.
                Sheet.Cells[Measures.TotalWidth(), 1].ClearContents();
                Sheet.Rows[Measures.BodyStart(), Type.Missing].EntireRow.Hidden = false;
            }
            finally
            {
                Application.EnableEvents = savedEnableEvents;
            }
        }
        /// <summary>
        /// The range under the cT-based name has its formats and the rows below it cleared; the
        /// range under the ek-based name has the columns to its right deleted. A name missing from
        /// GetNamedRangeMap is simply skipped.
        /// </summary>
        private static void ClearBodyAreas(Excel.Worksheet Sheet, string BodyAreaName)
        {
            Dictionary<string, Excel.Range> areas = GetNamedRangeMap(Sheet);
            if (areas.TryGetValue(Localization.Messages.cT() + BodyAreaName, out Excel.Range r))
            {
                ActiveFormRenderer.ClearFormatsAndRowsBelow(r);
            }

            if (areas.TryGetValue(Localization.Messages.ek() + BodyAreaName, out r))
            {
                ActiveFormRenderer.DeleteColumnsRight(r);
            }
        }
        /// <summary>
        /// Records everything RestoreState needs: how to find the sheet, the block position and
        /// size, its formulas, the hidden state of each row, the definitions of both body names,
        /// and the selection and scroll position.
        /// </summary>
        private static SheetData CaptureState(Excel.Application Application, Excel.Worksheet Sheet, SliceState Measures, int oldAxisCount, int titlesLastRow)
        {
            SheetData priorState = new SheetData
            {
                Title = Measures.CubeName,
                Caption = Measures.ViewName,
                Footer = Measures.RowAxis,
                FirstRow = Measures.RowOffset,
                LastRow = Measures.RowLimit,
                Width = oldAxisCount,
                Height = titlesLastRow,
                RowTotal = Measures.Query.Rows.Count,
                ColumnIndex = Measures.IsDirty ? Measures.RowLimit + Measures.Query.Rows.Count : Math.Max(Measures.ColumnLimit, Measures.RowLimit + 1)
            };
            Excel.Range r = Sheet.Range[Sheet.Cells[Measures.RowOffset, 1], Sheet.Cells[Measures.RowOffset + oldAxisCount - 1, titlesLastRow]];
            // A multi-cell Formula read gives a 1-based object[,]; a single-cell read gives a
            // plain value, so Cells stays null and the restore only clears the block.
            priorState.Cells = r.Formula as object[,];
            // Indexed by offset from RowOffset, and each entry holds a row's hidden flag.
            priorState.HiddenColumns = new bool[oldAxisCount];
            for (int i = 0; i < oldAxisCount; i++)
            {
                priorState.HiddenColumns[i] = IsRowHidden(Sheet, Measures.RowOffset + i);
            }
            // The raw RefersTo text is saved, or null when the name is missing, so the names can
            // be recreated after rows have moved.
            priorState.SheetName = GetNameRefersTo(Sheet, Localization.Messages.cT() + Measures.RowAxis);
            priorState.FileName = GetNameRefersTo(Sheet, Localization.Messages.ek() + Measures.RowAxis);
            // Selection and scroll are recorded only when the active cell is on this sheet.
            // Failures, for example when no window is active, are ignored because this part is
            // cosmetic.
            try
            {
                Excel.Range active = Application.ActiveCell;
                if (active != null && active.Worksheet.Name == Sheet.Name)
                {
                    priorState.Tag = active.get_Address(false, false, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
                    priorState.Depth = Application.ActiveWindow.ScrollRow;
                    priorState.Level = Application.ActiveWindow.ScrollColumn;
                }
            }
            catch
            { }
            return priorState;
        }
        /// <summary>
        /// Replays a snapshot from CaptureState onto the sheet named in it. A null state is
        /// ignored.
        /// </summary>
        public static void RestoreState(Excel.Application Application, SheetData State, bool FinalizePreflight)
        {
            if (State == null)
            {
                return;
            }

            MdxFormLocator.Invalidate();
            Excel.Worksheet Sheet = GetWorksheet(Application, State.Title, State.Caption);
            bool savedEnableEvents = Application.EnableEvents;
            bool savedScreenUpdating = Application.ScreenUpdating;
            Application.EnableEvents = false;
            Application.ScreenUpdating = false;
            try
            {
                ClearBodyAreas(Sheet, State.Footer);
                // By default the current block is assumed to still be as tall as the snapshot. If
                // the cT-based name still points somewhere, the actual height is measured from it:
                // FirstRow 10 with the named row at 16 gives 7, and ResizeRows brings this back to
                // State.Width rows.
                int requiredBodyFirstRow = State.Width;
                if (GetNamedRangeMap(Sheet).TryGetValue(Localization.Messages.cT() + State.Footer, out Excel.Range oldBodyArea))
                {
                    requiredBodyFirstRow = oldBodyArea.Row - State.FirstRow + 1;
                }
                ResizeRows(Sheet, State.FirstRow, requiredBodyFirstRow, State.Width);
                Excel.Range Rows = Sheet.Range[Sheet.Cells[State.FirstRow, 1], Sheet.Cells[State.FirstRow + State.Width - 1, State.Height]];
                Rows.ClearContents();
                if (State.Cells != null)
                {
                    // The formulas are written back as one array, then any formula cell that did
                    // not end up holding a formula is rewritten through WriteFormula, which resets
                    // the number format first. The indices start at 1 to match the array Excel
                    // returned.
                    Rows.Formula = State.Cells;
                    for (int r = 1; r <= State.Cells.GetLength(0); r++)
                    {
                        for (int c = 1; c <= State.Cells.GetLength(1); c++)
                        {
                            if (State.Cells[r, c] is string formula && formula.Length > 0 && formula[0] == '=')
                            {
                                Excel.Range target = Rows.Cells[r, c];
                                if (target.HasFormula is bool f && f)
                                {
                                    continue;
                                }

                                WriteFormula(target, formula);
                            }
                        }
                    }
                }
                // The saved row hidden flags are reapplied after the resize, so they land on the
                // same relative rows.
                for (int j = 0; j < State.Width; j++)
                {
                    Sheet.Rows[State.FirstRow + j, Type.Missing].EntireRow.Hidden = State.HiddenColumns[j];
                }
                // Both body names are recreated from the saved definitions. A name that had no
                // definition stays deleted.
                SetNameRefersTo(Sheet, Localization.Messages.cT() + State.Footer, State.SheetName);
                SetNameRefersTo(Sheet, Localization.Messages.ek() + State.Footer, State.FileName);
                // HasHeader false means the markers were already present before the refresh, so
                // the shadow is shaped back to the snapshot span; when HasHeader is true the
                // refresh created the markers, and their names are removed instead.
                if (!State.HasHeader)
                {
                    ExtendShadow(Sheet, State.LastRow, State.RowTotal, State.ColumnIndex);
                }

                if (State.HasHeader)
                {
                    string[] preflightNames = new string[]
                    {
                        Localization.Messages.cq(),
                        Localization.Messages.cQ()
                    };
                    for (int i = 0; i < preflightNames.Length; i++)
                    {
                        try
                        {
                            Sheet.Names.Item(preflightNames[i], Type.Missing, Type.Missing).Delete();
                        }
                        catch
                        { }
                    }
                }
            }
            finally
            {
                Application.EnableEvents = savedEnableEvents;
                Application.ScreenUpdating = savedScreenUpdating;
            }

            // The rebuild runs only after the flags are restored, and only when the restore did
            // not throw.
            if (FinalizePreflight)
            {
                MdxFormSink.Rebuild(Application, State.Title, State.Caption);
            }
        }
        /// <summary>
        /// Returns true only when the live form for the body area has results with at least two
        /// axes and matches every expected count that is greater than zero. Whatever the result, it
        /// then puts back the selection and scroll position saved in State.
        /// </summary>
        public static bool VerifyForm(Excel.Application Application, string WorkbookKey, string SheetName, string BodyAreaName, long expectColumns, long expectRows, SheetData State)
        {
            Excel.Worksheet Sheet = GetWorksheet(Application, WorkbookKey, SheetName);
            bool verified = false;
            // Forms are looked up first by the full path of the sheet, then by body area name; a
            // missing or null entry leaves verified false.
            if (ActiveForm.ActiveForms.TryGetValue(ActiveFormMdxBuilder.SheetFullPath(Sheet), out ConcurrentDictionary<string, ActiveForm> sheetForms) && sheetForms.TryGetValue(BodyAreaName, out ActiveForm CurrentForm) && CurrentForm != null)
            {
                Cellset CS = CurrentForm.Cellset;
                verified = !CurrentForm.NoResults && CS != null && CS.Axes != null && CS.Axes.Length >= 2;
                if (!verified)
                {
                    AddIn.Debug(Localization.Messages.TU(), new object[] { BodyAreaName, SheetName });
                }
                else
                {
                    long liveColumns = CS.Axes[1].Cardinality;
                    // Without a data range the count is -1, which never matches a positive
                    // expectation.
                    long liveRows = CurrentForm.TM1RptDataRange != null ? CurrentForm.TM1RptDataRange.Rows.Count : -1;
                    // Uses the count of distinct tuples by column when tuples are present,
                    // otherwise the raw cardinality of axis 0.
                    long snapshotTitles = CS.Axes[0].Tuples != null ? ActiveFormMdxBuilder.DistinctTuplesByColumn(CurrentForm, CS.Axes[0].Tuples).Count : CS.Axes[0].Cardinality;
                    if (expectColumns > 0)
                    {
                        if (liveColumns != expectColumns || liveRows != expectColumns)
                        {
                            verified = false;
                        }
                    }
                    if (expectRows > 0 && snapshotTitles != expectRows)
                    {
                        verified = false;
                    }
                    if (!verified)
                    {
                        AddIn.Debug(Localization.Messages.Tu(), new object[] { BodyAreaName, SheetName, liveColumns, liveRows, snapshotTitles, expectColumns, expectRows });
                    }
                }
            }
            else
            {
                AddIn.Debug(Localization.Messages.TV(), new object[] { BodyAreaName, SheetName });
            }

            // The selection is restored even when verification failed. Scroll values of 0 or less
            // are treated as not recorded, and any error is ignored.
            if (State != null && !string.IsNullOrEmpty(State.Tag))
            {
                try
                {
                    ((Excel._Worksheet)Sheet).Range[State.Tag].Select();
                    if (State.Depth > 0)
                    {
                        Application.ActiveWindow.ScrollRow = State.Depth;
                    }

                    if (State.Level > 0)
                    {
                        Application.ActiveWindow.ScrollColumn = State.Level;
                    }
                }
                catch
                { }
            }

            return verified;
        }
        /// <summary>
        /// Returns null when the cT-based name is missing, when the anchor formula at (lastRow,
        /// firstCol) does not mention the body area between the DJ and bZ texts, or on any
        /// exception. Otherwise the result is the anchor formula, then one line for each row below
        /// it up to the named row, then the named row's non-empty formulas tagged with their column
        /// numbers.
        /// </summary>
        public static string GetFormFingerprint(Excel.Application Application, string WorkbookKey, string SheetName, string BodyAreaName, int lastRow, int firstCol)
        {
            try
            {
                Excel.Worksheet Target = GetWorksheet(Application, WorkbookKey, SheetName);
                Excel.Range Shadow;
                if (!GetNamedRangeMap(Target).TryGetValue(Localization.Messages.cT() + BodyAreaName, out Shadow))
                {
                    return null;
                }

                string first = Target.Cells[lastRow, firstCol].Formula as string ?? Localization.Messages.Z();
                if (first.IndexOf(Localization.Messages.DJ() + BodyAreaName + Localization.Messages.bZ(), StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return null;
                }
                StringBuilder fingerprint = new StringBuilder(first);
                // Each line starts with the offset from lastRow: with lastRow 5 and the named row
                // 7, the lines are "1:" and "2:", each followed by the two formulas at firstCol
                // and firstCol + 1, each ending in '|'.
                for (int r = lastRow + 1; r <= Shadow.Row; r++)
                {
                    Excel.Range Row = Target.Range[Target.Cells[r, firstCol], Target.Cells[r, firstCol + 1]];
                    fingerprint.Append('\n').Append(r - lastRow).Append(':');
                    if (Row.Formula is object[,] cells)
                    {
                        foreach (object cell in cells)
                        {
                            fingerprint.Append(cell).Append('|');
                        }
                    }
                }
                // The cT-based name covers an entire row (see WriteForm), so this array spans
                // every column of the sheet; only non-empty string formulas are added.
                object[,] digest = ((Excel.Range)Shadow.Rows[1, Type.Missing]).Formula as object[,];

                fingerprint.Append(Localization.Messages.Tv());
                if (digest != null)
                {
                    for (int d = 1; d <= digest.GetLength(1); d++)
                    {
                        if (digest[1, d] is string column && column.Length > 0)
                        {
                            fingerprint.Append(d).Append('=').Append(column).Append('|');
                        }
                    }
                }
                return fingerprint.ToString();
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Inserts or deletes whole rows directly under row r so that a block of oldLastRow rows
        /// becomes newLastRow rows; row r itself is never touched. From 7 to 5 the delta is -2 and
        /// rows r+1 to r+2 are deleted. Inserted rows take their format from below, and equal
        /// counts do nothing.
        /// </summary>
        private static void ResizeRows(Excel.Worksheet Sheet, int r, int oldLastRow, int newLastRow)
        {
            int deltaRows = newLastRow - oldLastRow;
            if (deltaRows > 0)
            {
                Sheet.Range[Sheet.Rows[r + 1, Type.Missing], Sheet.Rows[r + deltaRows, Type.Missing]].EntireRow.Insert(Excel.XlInsertShiftDirection.xlShiftDown, Excel.XlInsertFormatOrigin.xlFormatFromRightOrBelow);
                return;
            }
            if (deltaRows < 0)
            {
                Sheet.Range[Sheet.Rows[r + 1, Type.Missing], Sheet.Rows[r - deltaRows, Type.Missing]].EntireRow.Delete(Excel.XlDeleteShiftDirection.xlShiftUp);
            }
        }
        private static void ClearOldTitles(Excel.Worksheet Sheet, GridMetrics OldTitles, int titlesLastRow, bool SameExtent)
        {
            // When the layout keeps its extent, clearing starts just past MaxRowSpan so the cells
            // inside the span keep their formatting for WriteForm to copy; otherwise it starts at
            // the Indent column.
            int oldBodyFirstRow = SameExtent ? OldTitles.MaxRowSpan() + 1 : OldTitles.Indent;
            if (oldBodyFirstRow <= titlesLastRow)
            {
                Sheet.Range[Sheet.Cells[OldTitles.Offset, oldBodyFirstRow], Sheet.Cells[OldTitles.TotalWidth(), titlesLastRow]].ClearContents();
            }
            // Formats are cleared only on the inner rows between the first and last block rows,
            // and only when there is at least one such row.
            if (OldTitles.TotalWidth() - 1 > OldTitles.Offset && oldBodyFirstRow <= titlesLastRow)
            {
                Sheet.Range[Sheet.Cells[OldTitles.Offset + 1, oldBodyFirstRow], Sheet.Cells[OldTitles.TotalWidth() - 1, titlesLastRow]].ClearFormats();
            }
            if (titlesLastRow > OldTitles.MaxRowSpan())
            {
                Sheet.Range[Sheet.Cells[OldTitles.TotalWidth(), OldTitles.MaxRowSpan() + 1], Sheet.Cells[OldTitles.TotalWidth(), titlesLastRow]].ClearFormats();
            }
            // Column 1 of the last block row holds the formula written at the end of WriteForm,
            // and every block row is unhidden before WriteForm hides BodyStart again.
            Sheet.Cells[OldTitles.TotalWidth(), 1].ClearContents();
            Sheet.Range[Sheet.Rows[OldTitles.Offset, Type.Missing], Sheet.Rows[OldTitles.TotalWidth(), Type.Missing]].EntireRow.Hidden = false;
        }
        /// <summary>
        /// Writes the whole form. It fills the header labels and formulas, writes the anchor
        /// formula at (Offset, Indent), then the row-axis formulas across the last row and the
        /// column axis as formulas or static values, and formats the body. It then writes one
        /// formula per data column and the body names. columnOf maps each dimension to a function
        /// that returns the cell reference for a given column, which the per-column formulas use.
        /// </summary>
        private static void WriteForm(Excel.Worksheet Sheet, SliceState PlanMeasures, GridMetrics PlanTitles, List<string[]> Data, string[] Attaches, bool SameExtent)
        {
            int r0 = PlanTitles.Offset;
            int c0 = PlanTitles.Indent;
            Excel.Range tl = Sheet.Cells[r0, c0];
            string probeSeed = tl.get_Address(true, true, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
            var columnOf = new Dictionary<string, Func<int, string>>(StringComparer.OrdinalIgnoreCase);
            List<string> defaultMembers = new List<string>();
            for (int i = 0; i < PlanMeasures.Query.Headers.Count; i++)
            {
                MdxHeader h = PlanMeasures.Query.Headers[i];
                PlanMeasures.GetBindings().TryGetValue(h.Dimension, out ElementBinding dh);
                // Header i uses row Offset + 2 + i: the label goes in the Indent column and its
                // formula in the next column.
                Excel.Range role = Sheet.Cells[r0 + 2 + i, c0];
                role.Value2 = HierarchyLabel(h.Dimension, h.Hierarchy);
                Excel.Range member = Sheet.Cells[r0 + 2 + i, c0 + 1];
                WriteFormula(member, Localization.Messages.bY() + FormulaParts.Quote(PlanMeasures.ColumnAxis + Localization.Messages.DJ() + AppendSegment(h.Dimension, h.Hierarchy)) + Localization.Messages.Dj() + FormulaParts.Quote(dh != null ? dh.Alias : Localization.Messages.Z()) + Localization.Messages.Dj() + FormulaParts.Quote(h.Element) + Localization.Messages.Dj() + FormulaParts.Quote(dh != null ? dh.Source : Localization.Messages.Z()) + Localization.Messages.da());
                string memberAddress = (string)member.get_Address(true, true, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
                defaultMembers.Add(Localization.Messages.TW() + FormulaParts.Quote(PlanMeasures.ColumnAxis + Localization.Messages.DJ() + AppendSegment(h.Dimension, h.Hierarchy)) + Localization.Messages.Dj() + memberAddress + Localization.Messages.da());
                // Header references are fully absolute, so every column resolves to the same cell.
                columnOf[h.Dimension] = new Func<int, string>(delegate (int column)
                {
                    return memberAddress;
                });
            }
            // Packs two flags: 1 for non-empty rows, plus 2 for non-empty columns but only with
            // IsDirty; both set gives 3.
            int colRowAxis = (PlanMeasures.Query.NonEmptyRows ? 1 : 0) + (PlanMeasures.IsDirty && PlanMeasures.Query.NonEmptyColumns ? 2 : 0);
            // The top-left anchor formula receives the axis names, the flag value and one argument
            // for every header default member.
            WriteFormula(tl, Localization.Messages.Tw() + FormulaParts.Quote(PlanMeasures.ColumnAxis + Localization.Messages.DJ() + PlanMeasures.TitleAxis + Localization.Messages.DJ() + PlanMeasures.RowAxis) + Localization.Messages.Dj() + colRowAxis.ToString() + (defaultMembers.Count > 0 ? Localization.Messages.Dj() + string.Join(Localization.Messages.Dj(), defaultMembers) : Localization.Messages.Z()) + Localization.Messages.TX());
            string columnProbeRef = null;
            for (int r = 0; r < PlanMeasures.Query.Rows.Count; r++)
            {
                MdxFactor f = PlanMeasures.Query.Rows[r];
                AxisOptions ft = PlanMeasures.GetOption(f.Dimension);
                // One row-axis formula per row factor, on the last block row and starting at
                // Indent. Each refers back to the anchor address in probeSeed.
                Excel.Range role = Sheet.Cells[PlanTitles.TotalWidth(), c0 + r];
                WriteFormula(role, Localization.Messages.Tx() + probeSeed + Localization.Messages.Dj() + BuildAxisArguments(Sheet, PlanMeasures, f, ft, PlanTitles.BodyStart(), c0 + r) + Localization.Messages.Dj() + Math.Max(ft.Depth, 0).ToString() + Localization.Messages.Dj() + (ft.ShowTotals ? 1 : 0).ToString() + Localization.Messages.da());
                // The column is absolute and the row relative, so the same text resolves to the
                // same column on whichever row it is used.
                string dimensionRowRef = (string)role.get_Address(false, true, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
                columnOf[f.Dimension] = new Func<int, string>(delegate (int dimensionRow)
                {
                    return dimensionRowRef;
                });
                // After the loop this holds the last row factor only; it stays null when there are
                // no row factors.
                columnProbeRef = (string)role.get_Address(true, true, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing) + Localization.Messages.Dj() + dimensionRowRef;
            }
            int probeColumn = PlanTitles.TotalRows();
            // With IsDirty each column factor gets a formula in column probeColumn on row
            // HeaderEnd + i, and is referenced with an absolute row and a relative column.
            if (PlanMeasures.IsDirty)
            {
                for (int i = 0; i < PlanMeasures.Query.Columns.Count; i++)
                {
                    MdxFactor f = PlanMeasures.Query.Columns[i];
                    AxisOptions ft = PlanMeasures.GetOption(f.Dimension);
                    Excel.Range role = Sheet.Cells[PlanTitles.HeaderEnd() + i, probeColumn];
                    WriteFormula(role, Localization.Messages.TY() + probeSeed + Localization.Messages.Dj() + BuildAxisArguments(Sheet, PlanMeasures, f, ft, PlanTitles.BodyStart(), probeColumn + i) + Localization.Messages.Dj() + (ft.ShowTotals ? 1 : 0).ToString() + Localization.Messages.da());
                    string memberColumnRef = (string)role.get_Address(true, false, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
                    columnOf[f.Dimension] = new Func<int, string>(delegate (int memberRow)
                    {
                        return memberColumnRef;
                    });
                }
            }
            else
            {
                // Otherwise Data is written as static values, transposed so that Data[j][i] lands
                // on row HeaderEnd + i, column probeColumn + j. Data must then be non-null, and
                // each row needs at least as many items as there are column factors.
                object[,] pass = new object[PlanMeasures.Query.Columns.Count, Data.Count];
                for (int j = 0; j < Data.Count; j++)
                {
                    for (int i = 0; i < PlanMeasures.Query.Columns.Count; i++)
                    {
                        pass[i, j] = Data[j][i];
                    }
                }
                Excel.Range block = Sheet.Range[Sheet.Cells[PlanTitles.HeaderEnd(), probeColumn], Sheet.Cells[PlanTitles.HeaderEnd() + PlanMeasures.Query.Columns.Count - 1, probeColumn + Data.Count - 1]];
                block.NumberFormat = Localization.Messages.nD();
                block.Value2 = pass;
                for (int i = 0; i < PlanMeasures.Query.Columns.Count; i++)
                {
                    int rowNo = PlanTitles.HeaderEnd() + i;
                    // rowNo is copied per iteration so each function keeps its own row, and it
                    // returns that row's address in the requested column.
                    columnOf[PlanMeasures.Query.Columns[i].Dimension] = delegate (int column)
                    {
                        return ((Excel.Range)Sheet.Cells[rowNo, column]).get_Address(true, false, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
                    };
                }
            }
            Excel.Range body = Sheet.Range[Sheet.Cells[PlanTitles.HeaderEnd(), probeColumn], Sheet.Cells[PlanTitles.HeaderEnd() + PlanMeasures.Query.Columns.Count - 1, PlanTitles.MinRowSpan()]];
            // A matching extent copies fill, font color and bold from the first body cell, and the
            // fill only when the cell has one; otherwise the defaults are a navy fill with bold
            // white text.
            if (SameExtent)
            {
                Excel.Range reference = Sheet.Cells[PlanTitles.HeaderEnd(), probeColumn];
                if (Convert.ToInt32(reference.Interior.ColorIndex) != (int)Excel.XlColorIndex.xlColorIndexNone)
                {
                    body.Interior.Color = reference.Interior.Color;
                }
                body.Font.Color = reference.Font.Color;
                body.Font.Bold = reference.Font.Bold;
            }
            else
            {
                body.Interior.Color = ColorTranslator.ToOle(Color.FromArgb(0, 0, 128));
                body.Font.Color = ColorTranslator.ToOle(Color.White);
                body.Font.Bold = true;
            }
            // Every Attaches name must have been mapped above, otherwise this throws before any
            // per-column formula is written; inside RefreshMdxForm that triggers a rollback.
            List<string> unmapped = Attaches.Where(name => !columnOf.ContainsKey(name)).ToList();
            if (unmapped.Count > 0)
            {
                throw new InvalidOperationException(Localization.Messages.Ty() + string.Join(Localization.Messages.CX(), unmapped) + Localization.Messages.TZ());
            }
            // One formula per data column across Span columns of the last block row. Each one
            // passes the reference of every Attaches name for its own column.
            for (int column = probeColumn; column <= probeColumn + PlanTitles.Span - 1; column++)
            {
                int attachColumn = column;
                WriteFormula((Excel.Range)Sheet.Cells[PlanTitles.TotalWidth(), column], Localization.Messages.Tz() + probeSeed + Localization.Messages.Dj() + string.Join(Localization.Messages.Dj(), Attaches.Select(name => columnOf[name](attachColumn))) + Localization.Messages.da());
            }
            WriteFormula((Excel.Range)Sheet.Cells[PlanTitles.TotalWidth(), 1], Localization.Messages.tA() + columnProbeRef + Localization.Messages.ta() + columnProbeRef + Localization.Messages.tB() + columnProbeRef + Localization.Messages.tb());
            Excel.Names names = Sheet.Names;
            string key = Localization.Messages.cT() + PlanMeasures.RowAxis;
            // Names.Add replaces an existing name with the same text, so the cT-based name always
            // ends up on the whole last block row.
            names.Add(key, ((Excel.Range)Sheet.Cells[PlanTitles.TotalWidth(), 1]).EntireRow, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            // The ek-based name covers the probe column from HeaderEnd to the last block row only
            // when the column axis is formula-driven; otherwise any old name is removed.
            if (PlanMeasures.IsDirty)
            {
                string key2 = Localization.Messages.ek() + PlanMeasures.RowAxis;
                names.Add(key2, Sheet.Range[Sheet.Cells[PlanTitles.HeaderEnd(), probeColumn], Sheet.Cells[PlanTitles.TotalWidth(), probeColumn]]);
            }
            else
            {
                try
                {
                    Sheet.Names.Item(Localization.Messages.ek() + PlanMeasures.RowAxis, Type.Missing, Type.Missing).Delete();
                }
                catch
                { }
            }
            // ClearFormBlock unhides this row.
            Sheet.Rows[PlanTitles.BodyStart(), Type.Missing].EntireRow.Hidden = true;
        }
        /// <summary>
        /// Returns the shared argument text for an axis formula. A caption counts as an explicit
        /// reference only when the factor's set is equivalent to the member built from that
        /// caption. In every other case the set text is written into the cell at (row, column), and
        /// that cell's absolute address replaces the hU text as the last argument.
        /// </summary>
        private static string BuildAxisArguments(Excel.Worksheet Sheet, SliceState Measures, MdxFactor f, AxisOptions ft, int row, int column)
        {
            string head = FormulaParts.Quote(Measures.ColumnAxis + Localization.Messages.DJ() + AppendSegment(f.Dimension, f.Hierarchy));
            bool explicitRef = !string.IsNullOrEmpty(ft.Caption) && SliceState.AreEquivalent(f.Set, SliceState.BuildHierarchyMember(f.Dimension, f.Hierarchy, ft.Caption));

            Excel.Range defaultCell = Sheet.Cells[row, column];
            string defaultCommaSeparatedRanges = Localization.Messages.hU();
            if (!explicitRef)
            {
                defaultCell.Value2 = Localization.Messages.gC() + MdxText.InsideBraces(MdxText.Braced(f.Set));
                defaultCommaSeparatedRanges = defaultCell.get_Address(true, true, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
            }

            return head + Localization.Messages.Dj() + FormulaParts.Quote(explicitRef ? ft.Caption : Localization.Messages.Z()) + Localization.Messages.tc() + FormulaParts.Quote(explicitRef ? ft.Expression : ft.Expression ?? Localization.Messages.Z()) + Localization.Messages.Dj() + (ft.IsHidden ? 1 : 0).ToString() + Localization.Messages.Dj() + defaultCommaSeparatedRanges;
        }
        /// <summary>
        /// Returns false and changes nothing when both marker names already exist. Otherwise it
        /// shifts Titles.Offset by the value AddIn.A returns for the sheet, writes nine labels into
        /// A1:A9, names them with cQ, names rows 1 to 9 over the form columns with cq, colours rows
        /// 2 to 7 in two bands split at TotalRows, and hides rows 1 to 9 and column A. It returns
        /// true.
        /// </summary>
        private static bool EnsureMarkers(Excel.Worksheet Sheet, GridMetrics Titles)
        {
            Dictionary<string, Excel.Range> areas = GetNamedRangeMap(Sheet);
            if (areas.ContainsKey(Localization.Messages.cq()) && areas.ContainsKey(Localization.Messages.cQ()))
            {
                return false;
            }

            int insertedRows = AddIn.FreeMarkerRows(Sheet);
            Titles.Offset += insertedRows;

            Excel.Range marker = Sheet.Range[Sheet.Cells[1, 1], Sheet.Cells[9, 1]];
            marker.Value2 = new object[,]
            {
                { Localization.Messages.cl() },
                { Localization.Messages.cM() },
                { Localization.Messages.cm() },
                { Localization.Messages.cN() },
                { Localization.Messages.cn() },
                { Localization.Messages.cO() },
                { Localization.Messages.co() },
                { Localization.Messages.cP() },
                { Localization.Messages.cp() }
            };
            Sheet.Names.Add(Localization.Messages.cQ(), marker, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);

            Excel.Range shadow = Sheet.Range[Sheet.Cells[1, Titles.Indent], Sheet.Cells[9, Titles.MinRowSpan()]];
            Sheet.Names.Add(Localization.Messages.cq(), shadow, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);

            Excel.Range area = Sheet.Range[Sheet.Cells[2, Titles.Indent], Sheet.Cells[7, Titles.TotalRows() - 1]];
            area.Interior.Color = ColorTranslator.ToOle(Color.FromArgb(189, 214, 231));

            Excel.Range band = Sheet.Range[Sheet.Cells[2, Titles.TotalRows()], Sheet.Cells[7, Titles.MinRowSpan()]];
            band.Interior.Color = ColorTranslator.ToOle(Color.FromArgb(255, 255, 204)); // FFFFCC

            Sheet.Range[Sheet.Rows[1, Type.Missing], Sheet.Rows[9, Type.Missing]].EntireRow.Hidden = true;
            Sheet.Columns[1, Type.Missing].EntireColumn.Hidden = true;
            return true;
        }
        /// <summary>
        /// Reshapes the cq-named shadow to run from firstColumn to lastColumn. It does nothing
        /// unless that name exists and exactly one cT-prefixed name lacks the ct text.
        /// </summary>
        private static void ExtendShadow(Excel.Worksheet Sheet, int firstColumn, int width, int lastColumn)
        {
            Dictionary<string, Excel.Range> areas = GetNamedRangeMap(Sheet);
            if (!areas.TryGetValue(Localization.Messages.cq(), out Excel.Range oldShadow))
            {
                return;
            }
            if (areas.Keys.Count((string x) => x.StartsWith(Localization.Messages.cT(), StringComparison.OrdinalIgnoreCase) && x.IndexOf(Localization.Messages.ct(), StringComparison.OrdinalIgnoreCase) < 0) != 1)
            {
                return;
            }

            int shadowFirstRow = oldShadow.Row;
            int shadowLastRow = oldShadow.Row + oldShadow.Rows.Count - 1;
            int shadowFirstCol = oldShadow.Column;
            int shadowLastCol = oldShadow.Column + oldShadow.Columns.Count - 1;
            // With firstColumn 3, width 2 and lastColumn 8, the first shadow column is copied into
            // columns 3 to 4 and the last into columns 5 to 8.
            int bodyFirstColumn = firstColumn + width;
            Excel.Range Source = Sheet.Range[Sheet.Cells[shadowFirstRow, shadowFirstCol], Sheet.Cells[shadowLastRow, shadowFirstCol]];
            Excel.Range Source2 = Sheet.Range[Sheet.Cells[shadowFirstRow, shadowLastCol], Sheet.Cells[shadowLastRow, shadowLastCol]];
            if (lastColumn >= bodyFirstColumn)
            {
                Excel.Range Dest = Sheet.Range[Sheet.Cells[shadowFirstRow, bodyFirstColumn], Sheet.Cells[shadowLastRow, lastColumn]];
                // The last column is copied before the first, so it is read before the left-hand
                // copy can overwrite it when the old shadow ends inside the left part.
                Source2.Copy(Dest);
            }
            Excel.Range Dest2 = Sheet.Range[Sheet.Cells[shadowFirstRow, firstColumn], Sheet.Cells[shadowLastRow, bodyFirstColumn - 1]];
            Source.Copy(Dest2);
            // Old shadow columns past the new end are cleared before the name is redefined over
            // the new span.
            if (shadowLastCol > lastColumn)
            {
                Sheet.Range[Sheet.Cells[shadowFirstRow, lastColumn + 1], Sheet.Cells[shadowLastRow, shadowLastCol]].Clear();
            }

            Sheet.Names.Add(Localization.Messages.cq(), Sheet.Range[Sheet.Cells[shadowFirstRow, firstColumn], Sheet.Cells[shadowLastRow, lastColumn]]);
        }
        /// <summary>
        /// Returns area alone when region is empty or equal to it ignoring case, otherwise area and
        /// region joined by the DJ text.
        /// </summary>
        public static string AppendSegment(string area, string region)
        {
            return string.IsNullOrEmpty(region) || string.Equals(region, area, StringComparison.OrdinalIgnoreCase) ? area : area + Localization.Messages.DJ() + region;
        }
        private static string HierarchyLabel(string area, string region)
        {
            return AppendSegment(area, region);
        }
        /// <summary>
        /// A cell whose number format contains the nD text, as the static value block in WriteForm
        /// sets, gets the TD format before the formula is assigned. A format that is not a string
        /// skips this step.
        /// </summary>
        private static void WriteFormula(Excel.Range Target, string Formula)
        {
            string existing = Target.NumberFormat as string;
            if (existing != null && existing.Contains(Localization.Messages.nD()))
            {
                Target.NumberFormat = Localization.Messages.TD();
            }
            Target.Formula = Formula;
        }
        /// <summary>
        /// Names.Item throws for a missing name, so null here means the name does not exist.
        /// </summary>
        private static string GetNameRefersTo(Excel.Worksheet Sheet, string name)
        {
            try
            {
                return Sheet.Names.Item(name, Type.Missing, Type.Missing).RefersTo as string;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Delete then add, so a null or empty definition leaves the name removed.
        /// </summary>
        private static void SetNameRefersTo(Excel.Worksheet Sheet, string name, string refersTo)
        {
            try
            {
                Sheet.Names.Item(name, Type.Missing, Type.Missing).Delete();
            }
            catch
            { }
            if (!string.IsNullOrEmpty(refersTo))
            {
                Sheet.Names.Add(name, refersTo, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            }
        }
        private static bool IsRowHidden(Excel.Worksheet Sheet, int row)
        {
            // A value that is not a bool counts as not hidden.
            object val = ((Excel.Range)Sheet.Rows[row, Type.Missing]).Hidden;
            return val is bool && (bool)val;
        }
        /// <summary>
        /// Converts a 1-based column number into letters, least significant letter first,
        /// prepending each letter to the Z text. For 28: (27 % 26) = 1 gives 'B' and n becomes 1,
        /// then 0 gives 'A', so "AB" is prepended; 26 gives 'Z'. Zero or a negative number adds no
        /// letters.
        /// </summary>
        public static string ColumnLetter(int n)
        {
            string s = Localization.Messages.Z();
            while (n > 0)
            {
                int m = (n - 1) % 26;
                s = ((char)(65 + m)).ToString() + s;
                n = (n - 1) / 26;
            }
            return s;
        }
    }
}
