/*
 * Writes an edited MDX query back into a form's workbook. Apply validates the form and takes a
 * SinkSnapshot, then switches off events and screen updating and does one of three things: flips
 * the write-back argument of the anchor formula, moves the headers onto or off the sheet, or
 * rewrites the query cells. Every helper records a cell's prior formula (KeepFormula) or an
 * inserted or deleted row (RowChange) in that shared snapshot before changing it. On any error
 * Apply replays the snapshot through Restore; on success it hands the snapshot back so the caller
 * can undo later. Callers then run Rebuild and poll IsRendered until the rebuilt names appear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelbedex.TM1.AI.Tools.Slice;
using Microsoft.Office.Interop.Excel;

namespace Pelbedex.TM1.AI.Tools.MdxForm
{
    /// <summary>
    /// Holds no state of its own: all undo information travels in the SinkSnapshot passed between
    /// the methods.
    /// </summary>
    public static class MdxFormSink
    {
        // Maximum length of one cell's text; a Value2 assignment beyond it throws COM 0x800A03EC.
        public const int MaxCellText = 32767;

        /// <summary>
        /// Plain query rewrite: passing null for both writeBack and headersOnSheet leaves the
        /// write-back flag and the header placement as the form already has them.
        /// </summary>
        public static string Write(Application app, MdxFormRef form, MdxQuery current, MdxQuery next, out SinkSnapshot snapshot)
        {
            return Apply(app, form, current, next, null, null, out snapshot);
        }

        /// <summary>
        /// Returns null on success or a localized message on failure. snapshot is non-null only on
        /// success, because a failed run has already been rolled back. A null next means only the
        /// write-back flag may change, so Validate does not require an MDX sheet then.
        /// </summary>
        public static string Apply(Application app, MdxFormRef form, MdxQuery current, MdxQuery next, bool? writeBack, bool? headersOnSheet, out SinkSnapshot snapshot)
        {
            snapshot = null;
            // A requested mode equal to the current one counts as no change. For example,
            // headersOnSheet=true on a form whose HeadersOnSheet is already true falls through to
            // the ordinary rewrite branches.
            var headerModeChanged = headersOnSheet != null && headersOnSheet.Value != form.HeadersOnSheet;
            // Moving headers needs the new query, so a mode change without next is refused before
            // anything is touched.
            if (headerModeChanged && next == null)
            {
                return Localization.Messages.HeaderModeChangeNeedsQUERY();
            }
            Worksheet originSheet;
            Worksheet mdxSheet;
            var error = Validate(app, form, next != null, out originSheet, out mdxSheet);
            if (error != null)
            {
                return error;
            }
            MdxFormLocator.Invalidate();
            var snap = BuildSnapshot(app, form);
            // Both settings are saved here and put back in finally, so a thrown COM error cannot
            // leave Excel with events or screen updating switched off.
            var oldEvents = app.EnableEvents;
            var oldScreen = app.ScreenUpdating;
            app.EnableEvents = false;
            app.ScreenUpdating = false;
            try
            {
                // The flag change runs first and can stand alone. If it fails, the query rewrite
                // is skipped, because the branch below tests error.
                if (writeBack != null && writeBack.Value != form.WriteBack)
                {
                    error = WriteBackFlag(originSheet, form, writeBack.Value, snap);
                }
                if (error == null && next != null)
                {
                    // Branch order matters because a mode change wins over the form's kind.
                    // Switching headers on goes to PlaceHeadersOnSheet and switching them off goes
                    // to Relayout. Otherwise a TextCell form gets the whole query in its cell, an
                    // ARC form without titles gets it in the SELECT cell, and only an ARC form
                    // with titles is restructured.
                    if (headerModeChanged && headersOnSheet.Value)
                    {
                        error = PlaceHeadersOnSheet(originSheet, form, next, snap);
                    }
                    else if (headerModeChanged)
                    {
                        error = Relayout(originSheet, mdxSheet, form, next, snap);
                    }
                    else if (form.Kind == MdxSourceKind.TextCell)
                    {
                        error = WriteCell(mdxSheet, form.MdxCellAddress, MdxWriter.Write(next), snap);
                    }
                    else if (form.Arc.Titles.Count == 0)
                    {
                        error = WriteCell(mdxSheet, form.Arc.SelectCell, MdxWriter.Write(next), snap);
                    }
                    else
                    {
                        error = RestructureArc(mdxSheet, form, current, next, snap);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the COM calls become an error message, so the rollback below
                // runs for them too.
                error = Localization.Messages.SandMdxWriteFailed() + ex.Message;
            }
            finally
            {
                app.EnableEvents = oldEvents;
                app.ScreenUpdating = oldScreen;
            }
            if (error != null)
            {
                // Rollback without a rebuild: Apply never rebuilds the sheet, so only cells and
                // rows are put back.
                Restore(app, snap, false);
                return error;
            }
            snapshot = snap;
            return null;
        }

        /// <summary>
        /// Writes raw MDX text as given into a TextCell form's cell, bypassing MdxWriter. Unlike
        /// Apply it leaves screen updating alone and has no rollback step. The only error WriteCell
        /// returns is raised before any cell or snapshot entry changes.
        /// </summary>
        public static string WriteText(Application app, MdxFormRef form, string mdx, out SinkSnapshot snapshot)
        {
            snapshot = null;
            Worksheet originSheet;
            Worksheet mdxSheet;
            // needsMdxSheet is true, so a form of kind OtherFormula or with no MdxSheetName is
            // refused here.
            var error = Validate(app, form, true, out originSheet, out mdxSheet);
            if (error != null)
            {
                return error;
            }
            if (form.Kind != MdxSourceKind.TextCell)
            {
                return Localization.Messages.SandMdxTextCellKind();
            }
            MdxFormLocator.Invalidate();
            var snap = BuildSnapshot(app, form);
            var oldEvents = app.EnableEvents;
            app.EnableEvents = false;
            try
            {
                error = WriteCell(mdxSheet, form.MdxCellAddress, mdx, snap);
            }
            finally
            {
                app.EnableEvents = oldEvents;
            }
            if (error != null) { return error; }
            snapshot = snap;
            return null;
        }

        /// <summary>
        /// Commands.RebuildSheet is called without a sheet argument, so the target workbook and
        /// sheet are activated first.
        /// </summary>
        public static void Rebuild(Application app, string workbookName, string sheetName)
        {
            var book = Workbook(app, workbookName);
            book.Activate();
            ((Worksheet)book.Worksheets[sheetName]).Activate();
            Commands.RebuildSheet();
        }

        // The rebuild is asynchronous UI work; its completion is when Ids reach the sheet names.
        public static bool IsRendered(Application app, string workbookName, string sheetName, string id, string activeCell, long expectedColumns = 0, long expectedRows = 0)
        {
            MdxFormLocator.Invalidate();
            var sheet = (Worksheet)Workbook(app, workbookName).Worksheets[sheetName];
            var names = MdxFormLocator.SheetNames(sheet);
            Range label, title1, titleN;
            // Rendered means all three names for id exist and the slicer label covers more than
            // one cell. When expected sizes are given, the slicer must also span expectedColumns
            // columns and the slice expectedRows rows. A value of 0 or less skips that size check.
            var ok = names.TryGetValue(MdxFormLocator.NameSlice + id, out titleN) &&
                     names.TryGetValue(MdxFormLocator.NameSlicer + id, out title1) &&
                     names.TryGetValue(MdxFormLocator.NameSlicerLabel + id, out label) && label.Cells.Count > 1
                     && (expectedColumns <= 0 || title1.Columns.Count == expectedColumns)
                     && (expectedRows <= 0 || titleN.Rows.Count == expectedRows);
            // Put the cursor back on the cell the user last had selected.
            if (!string.IsNullOrEmpty(activeCell))
            {
                // A stale or invalid address is ignored, so the check still returns its result.
                try { ((_Worksheet)sheet).Range[activeCell].Select(); } catch { }
            }
            return ok;
        }

        /// <summary>
        /// Undoes in reverse: row changes from last to first, then cell formulas, then the anchor
        /// formula. Each RowChange row number was recorded against the sheet as it stood at that
        /// moment. For example, titles deleted at row 12 and then row 10 are reinserted at 10 and
        /// then 12, which brings each back to its own row.
        /// </summary>
        public static void Restore(Application app, SinkSnapshot snapshot, bool rebuild)
        {
            if (snapshot == null) { return; }
            MdxFormLocator.Invalidate();
            var book = Workbook(app, snapshot.WorkbookName);
            var sheet = (Worksheet)book.Worksheets[snapshot.MdxSheetName];
            var oldEvents = app.EnableEvents;
            var oldScreen = app.ScreenUpdating;
            app.EnableEvents = false;
            app.ScreenUpdating = false;
            try
            {
                for (var i = snapshot.RowChanges.Count - 1; i >= 0; i--)
                {
                    var change = snapshot.RowChanges[i];
                    // One failing row does not stop the rest of the rollback.
                    try
                    {
                        // An Inserted entry is undone by deleting its row. Any other entry
                        // reinserts a row there, unhides it and puts back its label value and
                        // subnm formula.
                        if (change.Inserted)
                        {
                            ((Range)sheet.Rows[change.Row]).Delete(XlDeleteShiftDirection.xlShiftUp);
                        }
                        else
                        {
                            ((Range)sheet.Rows[change.Row]).Insert(XlInsertShiftDirection.xlShiftDown, XlInsertFormatOrigin.xlFormatFromLeftOrAbove);
                            ((Range)sheet.Rows[change.Row]).EntireRow.Hidden = false;
                            // LabelColumn 0 marks a subnm in column A, which has no label cell.
                            // The blank row Relayout removes also has 0 and gets back an empty
                            // formula in the anchor column.
                            if (change.LabelColumn > 0)
                            {
                                ((Range)sheet.Cells[change.Row, change.LabelColumn]).Value2 = change.LabelValue;
                            }
                            ((Range)sheet.Cells[change.Row, change.SubnmColumn]).Formula = change.SubnmFormula;
                        }
                    }
                    catch { }
                }
                // Runs after every row change is undone. Each address holds the formula captured
                // before its first change in this run.
                foreach (var pair in snapshot.Formulas)
                {
                    try { ((_Worksheet)sheet).Range[pair.Key].Formula = pair.Value; } catch { }
                }
                // FormCell is set only when WriteBackFlag changed the anchor. It lives on the
                // origin sheet, not the MDX sheet.
                if (!string.IsNullOrEmpty(snapshot.FormCell))
                {
                    try { ((_Worksheet)book.Worksheets[snapshot.SheetName]).Range[snapshot.FormCell].Formula = snapshot.FormFormula; } catch { }
                }
            }
            finally
            {
                app.EnableEvents = oldEvents;
                app.ScreenUpdating = oldScreen;
            }
            // Apply's own rollback passes false here.
            if (rebuild) { Rebuild(app, snapshot.WorkbookName, snapshot.SheetName); }
        }

        /// <summary>
        /// Falls back to the active workbook when name is empty or when no open workbook answers to
        /// it, because the Workbooks indexer throws for an unknown name.
        /// </summary>
        public static Workbook Workbook(Application app, string name)
        {
            if (!string.IsNullOrEmpty(name))
            {
                try { return app.Workbooks[name]; } catch { }
            }
            return app.ActiveWorkbook;
        }

        // ---- validation and snapshot -------------------------------------

        private static string Validate(Application app, MdxFormRef form, bool needsMdxSheet, out Worksheet originSheet, out Worksheet mdxSheet)
        {
            originSheet = null;
            mdxSheet = null;
            // OtherFormula forms and forms without an MDX sheet name cannot take a query write.
            // For them only the write-back toggle (needsMdxSheet false) gets past this point.
            if (needsMdxSheet && (form.Kind == MdxSourceKind.OtherFormula || string.IsNullOrEmpty(form.MdxSheetName)))
            {
                return Localization.Messages.SandMdxSheetOldForm();
            }
            var book = Workbook(app, form.WorkbookName);
            originSheet = (Worksheet)book.Worksheets[form.SheetName];
            // Without MdxSheetName, the query cells are taken to be on the origin sheet itself.
            mdxSheet = !string.IsNullOrEmpty(form.MdxSheetName) ? (Worksheet)book.Worksheets[form.MdxSheetName] : originSheet;
            if (MdxFormLocator.SheetHasActiveForms(originSheet))
            {
                return Localization.Messages.SandMdxMultiSheet();
            }
            return null;
        }

        /// <summary>
        /// Records where the form lives and, if the active cell is on the form's sheet, its A1
        /// address so it can be reselected later. MdxSheetName defaults to the origin sheet,
        /// matching Validate.
        /// </summary>
        private static SinkSnapshot BuildSnapshot(Application app, MdxFormRef form)
        {
            var snapshot = new SinkSnapshot
            {
                WorkbookName = form.WorkbookName,
                SheetName = form.SheetName,
                MdxSheetName = !string.IsNullOrEmpty(form.MdxSheetName) ? form.MdxSheetName : form.SheetName,
                Id = form.Id
            };
            // A failure to read the active cell only leaves ActiveCell unset.
            try
            {
                var cell = app.ActiveCell;
                if (cell != null && cell.Worksheet.Name == form.SheetName)
                {
                    snapshot.ActiveCell = cell.get_Address(false, false, XlReferenceStyle.xlA1);
                }
            }
            catch { }
            return snapshot;
        }

        private static string WriteCell(Worksheet sheet, string address, string text, SinkSnapshot snap)
        {
            // The length check comes before anything is recorded or written, so an over-long query
            // leaves both the snapshot and the sheet untouched.
            if (text.Length > MaxCellText)
            {
                return Localization.Messages.SandMdxCellTooLong() + MaxCellText.ToString() + Localization.Messages.SandMdxCellTooLongTail();
            }
            KeepFormula(sheet, address, snap);
            var range = sheet.Range[address];
            range.Value2 = text;
            return null;
        }

        /// <summary>
        /// Only the first capture of an address is kept, so a cell written twice in one run is
        /// restored to its value from before the run, not an intermediate one. Keys are the address
        /// strings as given, so one cell spelled two ways is stored twice.
        /// </summary>
        private static void KeepFormula(Worksheet sheet, string address, SinkSnapshot snap)
        {
            if (!snap.Formulas.ContainsKey(address))
            {
                snap.Formulas[address] = MdxFormLocator.Formula(sheet, address);
            }
        }

        // ---- ARC branch: restructure ------------------------------------

        // Rewrites SELECT and WHERE, puts changed members into the kept titles' subnm formulas,
        // adds a ribbon row and part cell per new header and removes the titles no longer queried.
        private static string RestructureArc(Worksheet sheet, MdxFormRef form, MdxQuery current, MdxQuery next, SinkSnapshot snap)
        {
            var arc = form.Arc;
            // extra holds new headers with no title of the same dimension; drop holds titles whose
            // dimension the new query no longer has. Matching ignores case: titles Year and Region
            // with headers region and Product give extra [Product] and drop [Year].
            var extra = next.Headers.Where(h => arc.Titles.All(t => !SameName(t.Dimension, h.Dimension))).ToList();
            var drop = arc.Titles.Where(t => next.Headers.All(h => !SameName(t.Dimension, h.Dimension))).ToList();
            // Rows are added or removed only when the set of dimensions changes. In that case
            // every part cell must lie above every subnm cell, because ribbon rows are inserted
            // and deleted below the part row and would otherwise shift the part cells.
            if (extra.Count > 0 || drop.Count > 0)
            {
                var minRibbonRow = arc.Titles.Min(t => sheet.Range[t.SubnmCell].Row);
                var maxRibbonRow = arc.Titles.Max(t => sheet.Range[t.PartCell].Row);
                if (maxRibbonRow >= minRibbonRow)
                {
                    return Localization.Messages.SandMdxArcOverlaps();
                }
            }
            // SELECT is written first. Its length check is the last early exit; after it the sheet
            // is changed.
            var error = WriteCell(sheet, arc.SelectCell, MdxWriter.WriteSelect(next), snap);
            if (error != null) { return error; }
            // WHERE and every part cell are captured now, before dropped part cells are cleared
            // and WHERE is rebuilt at the end.
            KeepFormula(sheet, arc.WhereCell, snap);
            foreach (var title in arc.Titles)
            {
                KeepFormula(sheet, title.PartCell, snap);
            }
            // The partner title is found by dimension, never by position.
            foreach (var header in next.Headers)
            {
                var keep = arc.Titles.FirstOrDefault(t => SameName(t.Dimension, header.Dimension));
                if (keep == null) { continue; }
                var prior = current == null ? null : current.Headers.FirstOrDefault(h => SameName(h.Dimension, header.Dimension));
                // A kept title whose member is unchanged (ordinal, case-sensitive) is skipped.
                // With no current query, every kept title is rewritten.
                if (prior != null && string.Equals(prior.Element, header.Element, StringComparison.Ordinal)) { continue; }
                KeepFormula(sheet, keep.SubnmCell, snap);
                var cell = sheet.Range[keep.SubnmCell];
                // The subnm formula is rebuilt from its current text and the new element.
                cell.Formula = AfFormula.ReplaceSubnmElement(cell.Formula as string ?? "", header.Element, null);
            }
            // Part cells of the titles that stay, in title order. New headers' part cells are
            // appended below, and the list becomes the WHERE formula.
            var keptParts = arc.Titles.Where(t => !drop.Contains(t)).Select(t => t.PartCell).ToList();
            // New ribbon rows go under the lowest existing title row, each one under the previous.
            var last = arc.Titles.OrderBy(t => sheet.Range[t.SubnmCell].Row).Last();
            // Subnm of the member being extended, so the new subnm formula can follow its neighbour.
            var anchor = sheet.Range[last.SubnmCell];
            var anchorDimension = last.Dimension;
            // All titles are assumed to share the first title's part row. New part cells go to the
            // right of the rightmost existing one.
            var partRow = sheet.Range[arc.Titles[0].PartCell].Row;
            var partCol = arc.Titles.Max(t => sheet.Range[t.PartCell].Column);
            foreach (var header in extra)
            {
                // Each new row goes directly under the anchor: with the last subnm at C14, the
                // first new header lands in C15 and the second in C16.
                var subnmRow = anchor.Row + 1;
                var subnmCol = anchor.Column;
                ((Range)sheet.Rows[subnmRow]).Insert(XlInsertShiftDirection.xlShiftDown, XlInsertFormatOrigin.xlFormatFromLeftOrAbove);
                // Recorded as an insert at its row, so Restore deletes it again.
                snap.RowChanges.Add(new RowChange { Inserted = true, Row = subnmRow });
                // A label is written only when a column exists left of the subnm. It reads
                // dimension:hierarchy when the hierarchy is named and differs from the dimension.
                if (subnmCol > 1)
                {
                    var dim = header.Dimension;
                    if (!string.IsNullOrEmpty(header.Hierarchy) && !SameName(header.Hierarchy, header.Dimension))
                    {
                        dim = dim + ":" + header.Hierarchy;
                    }
                    var newLabel = (Range)sheet.Cells[subnmRow, subnmCol - 1];
                    newLabel.Value2 = dim;
                    AutoFitColumn(newLabel);
                }
                var dst = (Range)sheet.Cells[subnmRow, subnmCol];
                // Follows the neighbour's formula when NewSubnmFormula returns one; a null result
                // falls back to a formula built from the form's instance.
                dst.Formula = ArcComposed.NewSubnmFormula(anchor.Formula as string, anchorDimension, header.Dimension, header.Hierarchy, header.Element)
                              ?? ArcComposed.SubnmFormula(form.Instance, header.Dimension, header.Hierarchy, header.Element);
                // Skips occupied cells: with parts in F3 and G3 and H3 taken, the next part goes
                // in I3.
                do { partCol++; } while (!IsEmpty((Range)sheet.Cells[partRow, partCol]));
                var partCell = (Range)sheet.Cells[partRow, partCol];
                var partAddress = partCell.get_Address(false, false, XlReferenceStyle.xlA1);
                KeepFormula(sheet, partAddress, snap);
                partCell.Formula = ArcComposed.PartFormula(header.Dimension, header.Hierarchy, dst.get_Address(false, false, XlReferenceStyle.xlA1));
                keptParts.Add(partAddress);
                // The new row becomes the anchor, so the next header goes below it and its formula
                // follows this one.
                anchor = dst;
                anchorDimension = header.Dimension;
            }
            // Dropped part cells are cleared; their old formulas were captured above.
            foreach (var title in drop)
            {
                sheet.Range[title.PartCell].ClearContents();
            }
            // New rows were inserted only below every existing title, so the dropped titles'
            // recorded addresses still point at their rows.
            RemoveTitleRows(sheet, drop, snap);
            // WHERE is rebuilt last, from the kept and the new part cells.
            sheet.Range[arc.WhereCell].Formula = ArcComposed.WhereFormula(keptParts);
            return null;
        }

        // Deletes a title's ribbon row when its label and subnm are all the row holds; otherwise
        // only that pair of cells is cleared.
        private static void RemoveTitleRows(Worksheet sheet, IEnumerable<ArcTitle> titles, SinkSnapshot snap)
        {
            var app = sheet.Application;
            // Works bottom-up, so deleting one row does not shift the rows of titles still to be
            // handled.
            foreach (var title in titles.OrderByDescending(t => sheet.Range[t.SubnmCell].Row))
            {
                var subnm = sheet.Range[title.SubnmCell];
                // labelColumn 0 means the subnm is in column A; the label range then collapses to
                // the subnm cell itself.
                var labelColumn = subnm.Column > 1 ? subnm.Column - 1 : 0;
                var label = labelColumn <= 0 ? subnm : (Range)sheet.Cells[subnm.Row, labelColumn];
                var rowCount = app.WorksheetFunction.CountA((Range)sheet.Rows[subnm.Row]);
                var pairCount = app.WorksheetFunction.CountA(sheet.Range[label, subnm]);
                // Deletes the row only when it holds nothing beyond the label and the subnm. A row
                // with a label, a subnm and a note counts 3 against 2, so it is only cleared.
                if (rowCount <= pairCount)
                {
                    object labelValue = label.Value2;
                    // The label value and subnm formula are recorded so Restore can recreate the
                    // row.
                    snap.RowChanges.Add(new RowChange
                    {
                        Row = subnm.Row,
                        LabelColumn = labelColumn,
                        SubnmColumn = subnm.Column,
                        LabelValue = labelColumn > 0 ? labelValue : null,
                        SubnmFormula = subnm.Formula as string ?? ""
                    });
                    ((Range)sheet.Rows[subnm.Row]).Delete(XlDeleteShiftDirection.xlShiftUp);
                }
                else
                {
                    if (labelColumn > 0)
                    {
                        KeepFormula(sheet, label.get_Address(false, false, XlReferenceStyle.xlA1), snap);
                    }
                    KeepFormula(sheet, title.SubnmCell, snap);
                    sheet.Range[label, subnm].ClearContents();
                }
            }
        }

        /// <summary>
        /// Rewrites argument 3 of the dynamic call in the anchor formula to true or false. A null
        /// from ReplaceCallArg means the formula could not be rewritten, so the cell is left
        /// unchanged.
        /// </summary>
        private static string WriteBackFlag(Worksheet sheet, MdxFormRef form, bool writeBack, SinkSnapshot snap)
        {
            var origin = sheet.Range[form.AnchorAddress];
            var anchorFormula = origin.Formula as string ?? "";
            var updated = FormulaParts.ReplaceCallArg(anchorFormula, ComposedFormulas.DynamicCallName, 3,
                writeBack ? ComposedFormulas.True : ComposedFormulas.False);
            if (updated == null)
            {
                return Localization.Messages.HeaderSandUnsafeFormula() + form.Id + ".";
            }
            // The snapshot holds a single anchor formula, set here just before the write.
            snap.FormCell = form.AnchorAddress;
            snap.FormFormula = anchorFormula;
            origin.Formula = updated;
            return null;
        }

        // Takes the headers off the sheet: the MDX cell gets the whole query text, the ARC cells are
        // cleared and the ribbon rows removed, together with the blank row above the form.
        private static string Relayout(Worksheet originSheet, Worksheet mdxSheet, MdxFormRef form, MdxQuery next, SinkSnapshot snap)
        {
            var arc = form.Arc;
            // Every query cell must sit above the first ribbon row, because ribbon rows are
            // deleted and would shift any cells below them.
            var minRibbonRow = arc.Titles.Min(t => mdxSheet.Range[t.SubnmCell].Row);
            var cells = arc.Titles.Select(t => t.PartCell).Concat(new[] { arc.SelectCell, arc.WhereCell, form.MdxCellAddress });
            if (cells.Max(address => mdxSheet.Range[address].Row) >= minRibbonRow)
            {
                return Localization.Messages.SandMdxFormPrefix() + form.Id + Localization.Messages.SandMdxRibbonOverlaps();
            }
            // The MDX cell is written first, so its length check is the only early exit and it
            // comes before any cell is cleared.
            var error = WriteCell(mdxSheet, form.MdxCellAddress, MdxWriter.Write(next), snap);
            if (error != null) { return error; }
            foreach (var address in arc.Titles.Select(t => t.PartCell).Concat(new[] { arc.SelectCell, arc.WhereCell }))
            {
                KeepFormula(mdxSheet, address, snap);
                mdxSheet.Range[address].ClearContents();
            }
            var anchor = originSheet.Range[form.AnchorAddress];
            RemoveTitleRows(mdxSheet, arc.Titles, snap);
            // The row just above the anchor is deleted only when the MDX cells are on the origin
            // sheet, that row is visible and empty, and the row above it is hidden. For example,
            // an anchor on row 10 with row 9 empty and row 8 hidden deletes row 9.
            if (mdxSheet.Name == originSheet.Name && anchor.Row > 2 && IsEmpty(originSheet, anchor.Row - 1) && IsHidden(originSheet, anchor.Row - 2))
            {
                var row = anchor.Row - 1;
                // Recorded as a removed row with LabelColumn 0 and an empty formula, so Restore
                // only reinserts a blank row.
                snap.RowChanges.Add(new RowChange { Row = row, SubnmColumn = anchor.Column, SubnmFormula = "" });
                ((Range)originSheet.Rows[row]).Delete(XlDeleteShiftDirection.xlShiftUp);
            }
            return null;
        }

        // Puts the headers onto the sheet: SELECT and WHERE get cells of their own, one title row per
        // header is inserted above the form, and the MDX cell is rebuilt from SELECT and WHERE.
        private static string PlaceHeadersOnSheet(Worksheet sheet, MdxFormRef form, MdxQuery next, SinkSnapshot snap)
        {
            // All checks run before any write: there must be at least one header, every header
            // must have a member, the MDX cells must be on the origin sheet, and SELECT and WHERE
            // must be free. The query cells must also be above the anchor, and there must be
            // enough empty part cells.
            if (next.Headers.Count == 0)
            {
                return Localization.Messages.SandMdxFormPrefix() + form.Id + Localization.Messages.SandMdxOnSheetNoTitles();
            }
            var emptyHeader = next.Headers.FirstOrDefault(h => string.IsNullOrEmpty(h.Element));
            if (emptyHeader != null)
            {
                return Localization.Messages.SandMdxHeaderEmptyMember() + emptyHeader.Dimension + Localization.Messages.SandMdxHeaderEmptyMemberTail()
                       + MdxWriter.HeaderMember(emptyHeader) + Localization.Messages.SandMdxArgConfirm();
            }
            if (!SameName(form.MdxSheetName, form.SheetName))
            {
                return Localization.Messages.SandMdxHeaderSeparateSheet() + form.Id + Localization.Messages.SandMdxHeaderSeparateSheetTail() + form.MdxSheetName + Localization.Messages.SandMdxHeaderSeparateSheetEnd();
            }
            var anchor = sheet.Range[form.AnchorAddress];
            string selectAddress, whereAddress;
            // ARC forms reuse their SELECT and WHERE cells. Other forms take the two cells to the
            // right of the MDX cell, so MDX in B2 gives SELECT C2 and WHERE D2.
            if (form.Kind == MdxSourceKind.ArcComposed)
            {
                selectAddress = form.Arc.SelectCell;
                whereAddress = form.Arc.WhereCell;
            }
            else
            {
                var mdxCell = sheet.Range[form.MdxCellAddress];
                if (mdxCell.Column + 2 > sheet.Columns.Count)
                {
                    return Localization.Messages.SandMdxNoRoomColumns();
                }
                selectAddress = ((Range)sheet.Cells[mdxCell.Row, mdxCell.Column + 1]).get_Address(false, false, XlReferenceStyle.xlA1);
                whereAddress = ((Range)sheet.Cells[mdxCell.Row, mdxCell.Column + 2]).get_Address(false, false, XlReferenceStyle.xlA1);
                if (!IsEmpty(sheet.Range[selectAddress]) || !IsEmpty(sheet.Range[whereAddress]))
                {
                    return Localization.Messages.SandMdxOnSheetCellsTaken() + form.Id + Localization.Messages.SandMdxOnSheetCellsTakenAt() + selectAddress
                           + Localization.Messages.SandMdxAnd() + whereAddress + Localization.Messages.SandMdxOnSheetCellsTakenEnd();
                }
            }
            var where = sheet.Range[whereAddress];
            foreach (var address in new[] { form.MdxCellAddress, selectAddress, whereAddress })
            {
                // The query cells must be above the anchor row, because title rows are inserted at
                // the anchor row or just above it.
                if (sheet.Range[address].Row >= anchor.Row)
                {
                    return Localization.Messages.SandMdxFormPrefix() + form.Id + Localization.Messages.SandMdxOnSheetOverlaps();
                }
            }
            // One empty part cell per header, to the right of the WHERE cell.
            var partCells = new List<Range>();
            // Scans right from WHERE and skips filled cells: with WHERE in D2, E2 taken and two
            // headers, the parts are F2 and G2.
            var partScan = where.Column;
            while (partCells.Count < next.Headers.Count)
            {
                partScan++;
                if (partScan > sheet.Columns.Count)
                {
                    return Localization.Messages.SandMdxNoRoomLabelColumns();
                }
                var candidate = (Range)sheet.Cells[where.Row, partScan];
                if (IsEmpty(candidate)) { partCells.Add(candidate); }
            }
            // Only now does the sheet change; every check above has passed.
            var error = WriteCell(sheet, selectAddress, MdxWriter.WriteSelect(next), snap);
            if (error != null) { return error; }
            KeepFormula(sheet, whereAddress, snap);
            KeepFormula(sheet, form.MdxCellAddress, snap);
            foreach (var part in partCells)
            {
                KeepFormula(sheet, part.get_Address(false, false, XlReferenceStyle.xlA1), snap);
            }
            var newMembers = next.Headers.Count;
            // An empty row above a hidden one is reused for the first title; otherwise one extra
            // blank row is inserted below the titles.
            var blankFilled = anchor.Row > 2 && IsEmpty(sheet, anchor.Row - 1) && IsHidden(sheet, anchor.Row - 2);
            var firstRow = blankFilled ? anchor.Row - 1 : anchor.Row;
            var capacity = blankFilled ? newMembers : newMembers + 1;
            // New rows take their formatting from below; they are then unhidden and cleared so
            // they start visible and empty.
            sheet.Range[sheet.Rows[firstRow], sheet.Rows[firstRow + capacity - 1]].EntireRow.Insert(XlInsertShiftDirection.xlShiftDown, XlInsertFormatOrigin.xlFormatFromRightOrBelow);
            for (var i = 0; i < capacity; i++)
            {
                // Each entry is an insert at firstRow, so Restore deletes firstRow once per entry
                // and removes the whole block.
                snap.RowChanges.Add(new RowChange { Inserted = true, Row = firstRow });
            }
            var inserted = sheet.Range[sheet.Rows[firstRow], sheet.Rows[firstRow + capacity - 1]];
            inserted.EntireRow.Hidden = false;
            inserted.ClearContents();
            // Labels go in the anchor's column, with subnm formulas one column to the right.
            var labelColumn = anchor.Column;
            var parts = new List<string>();
            for (var i = 0; i < newMembers; i++)
            {
                var header = next.Headers[i];
                var row = firstRow + i;
                ((Range)sheet.Cells[row, labelColumn]).Value2 = ArcComposed.TitleLabel(header.Dimension, header.Hierarchy);
                var dst = (Range)sheet.Cells[row, labelColumn + 1];
                dst.Formula = ArcComposed.SubnmFormula(form.Instance, header.Dimension, header.Hierarchy, header.Element);
                partCells[i].Formula = ArcComposed.PartFormula(header.Dimension, header.Hierarchy, dst.get_Address(false, false, XlReferenceStyle.xlA1));
                parts.Add(partCells[i].get_Address(false, false, XlReferenceStyle.xlA1));
            }
            where.Formula = ArcComposed.WhereFormula(parts);
            // The MDX cell becomes a formula combining SELECT and WHERE, replacing the literal
            // query text.
            sheet.Range[form.MdxCellAddress].Formula = ArcComposed.MdxFormula(selectAddress, whereAddress);
            // Widens the label column, fitting only the title rows.
            AutoFitColumn((Range)sheet.Range[sheet.Cells[firstRow, labelColumn], sheet.Cells[firstRow + newMembers - 1, labelColumn]]);
            return null;
        }

        /// <summary>
        /// Fits the column to the range's contents but never narrows it below its previous width.
        /// Any failure is ignored.
        /// </summary>
        internal static void AutoFitColumn(Range range)
        {
            try
            {
                var column = range.EntireColumn;
                var width = Convert.ToDouble(column.ColumnWidth);
                range.Columns.AutoFit();
                if (Convert.ToDouble(column.ColumnWidth) < width)
                {
                    column.ColumnWidth = width;
                }
            }
            catch { }
        }

        /// <summary>
        /// A row counts as empty only when it is visible and has no non-empty cell, so a hidden row
        /// is never empty.
        /// </summary>
        private static bool IsEmpty(Worksheet sheet, int row)
        {
            var entire = (Range)sheet.Rows[row];
            return !IsHidden(sheet, row) && sheet.Application.WorksheetFunction.CountA(entire) == 0;
        }

        private static bool IsHidden(Worksheet sheet, int row)
        {
            // Only a true bool counts as hidden; any other returned value is treated as visible.
            object hidden = ((Range)sheet.Rows[row]).Hidden;
            return hidden is bool && (bool)hidden;
        }

        private static bool IsEmpty(Range range)
        {
            // Tested on the Formula text, so a cell holding only a constant is not empty.
            return string.IsNullOrEmpty(range.Formula as string);
        }

        private static bool SameName(string left, string right)
        {
            // Ordinal and case-insensitive. Dimension, hierarchy and sheet names are compared this
            // way throughout.
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
    }
}
