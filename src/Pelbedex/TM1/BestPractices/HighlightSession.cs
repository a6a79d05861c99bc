/*
 * Colours cells on a worksheet for the best-practice report and later puts their earlier colours
 * back. MoveTo first undoes its previous highlight. It then records each cell's fill and font
 * colour and index in savedCells before recolouring the cell. RestoreAll replays that list and
 * empties it. Both methods share savedCells, so the sheet gets its original colours back only once
 * RestoreAll runs, either directly or through the next MoveTo.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Microsoft.Office.Interop.Excel;

namespace Pelbedex.TM1.BestPractices
{
    /// <summary>
    /// Temporarily highlights a set of cells while the check pane is open, restoring the original fill and font colours
    /// as the report moves on.
    ///
    /// The worksheet is passed in per call. A cell that cannot be highlighted is simply skipped and logged rather than
    /// killing the report.
    /// </summary>
    public sealed class HighlightSession
    {
        /// <summary>
        /// One entry per cell highlighted since the last restore, in the order MoveTo added them;
        /// it holds live Range objects and is emptied only by RestoreAll.
        /// </summary>
        private readonly List<CellColorState> savedCells = new List<CellColorState>();

        /// <summary>Restores the previous highlight, then highlights the cells at the given local addresses on the sheet.</summary>
        public void MoveTo(Worksheet sheet, IEnumerable<string> localAddresses)
        {
            // Runs before the null checks, so calling MoveTo with a null sheet or address list
            // still clears the current highlight.
            RestoreAll();

            if (sheet == null || localAddresses == null)
            {
                return;
            }

            // Configured defaults, replaced below by the best-practice colours when those are
            // non-empty strings.
            string backgroundHex = AddIn.TM1().Configurations.HighlightBackgroundColourDefaultValue;
            string fontHex = AddIn.TM1().Configurations.HighlightFontColourDefaultValue;

            if (!string.IsNullOrEmpty(AddIn.TM1().BestPracticeCheckBackgroundColour))
            {
                backgroundHex = AddIn.TM1().BestPracticeCheckBackgroundColour;
            }

            if (!string.IsNullOrEmpty(AddIn.TM1().BestPracticeCheckFontColour))
            {
                fontHex = AddIn.TM1().BestPracticeCheckFontColour;
            }

            foreach (var localAddress in localAddresses)
            {
                try
                {
                    // An address the sheet cannot resolve throws here, before anything is saved,
                    // and the catch below skips just that cell.
                    Range range = sheet.Range[localAddress];

                    // Saved before the colours change, so if parsing a hex colour throws
                    // afterwards, RestoreAll still writes these values back; the indexes let
                    // RestoreAll tell no fill or an automatic font apart from a fixed colour.
                    savedCells.Add(new CellColorState
                    {
                        CellRange = range,
                        SavedInteriorColor = range.Interior.Color,
                        SavedInteriorColorIndex = Convert.ToInt32(range.Interior.ColorIndex),
                        SavedFontColor = range.Font.Color,
                        SavedFontColorIndex = Convert.ToInt32(range.Font.ColorIndex),
                    });

                    range.Interior.Color = ColorTranslator.ToOle(ColorTranslator.FromHtml(backgroundHex));
                    range.Font.Color = ColorTranslator.ToOle(ColorTranslator.FromHtml(fontHex));
                }
                catch (Exception exception)
                {
                    AddIn.Debug(exception, "Could not highlight cell {0}", localAddress);
                }
            }
        }

        /// <summary>Restores the fill and font colour of every cell this session has highlighted.</summary>
        public void RestoreAll()
        {
            // Replayed newest first, so a cell saved more than once ends with its earliest colours.
            foreach (var savedCell in Enumerable.Reverse(savedCells))
            {
                try
                {
                    // A cell that had no fill gets its index reset to none rather than the saved
                    // Color written back, which would give it a solid fill.
                    if (savedCell.SavedInteriorColorIndex == (int)XlColorIndex.xlColorIndexNone)
                    {
                        savedCell.CellRange.Interior.ColorIndex = XlColorIndex.xlColorIndexNone;
                    }
                    else
                    {
                        savedCell.CellRange.Interior.Color = savedCell.SavedInteriorColor;
                    }

                    // Likewise an automatic font colour is restored as the automatic index rather
                    // than as a fixed colour.
                    if (savedCell.SavedFontColorIndex == (int)XlColorIndex.xlColorIndexAutomatic)
                    {
                        savedCell.CellRange.Font.ColorIndex = XlColorIndex.xlColorIndexAutomatic;
                    }
                    else
                    {
                        savedCell.CellRange.Font.Color = savedCell.SavedFontColor;
                    }
                }
                catch (Exception exception)
                {
                    AddIn.Debug(exception, "Could not restore the colour of a highlighted cell");
                }
            }

            // Cleared even when some restores failed, so a failed cell is not retried on the next
            // call.
            savedCells.Clear();
        }

        // The colours a highlighted cell had before it was highlighted.
        private sealed class CellColorState
        {
            public Range CellRange;
            public object SavedInteriorColor;
            public int SavedInteriorColorIndex;
            public object SavedFontColor;
            public int SavedFontColorIndex;
        }
    }
}
