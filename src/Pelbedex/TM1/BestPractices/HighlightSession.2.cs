/*
 * Highlights a set of cells on one worksheet in the configured best-practice colours and undoes it
 * later. MoveTo first restores whatever the previous call coloured. It then records each new
 * cell's original interior and font colours in _saved before recolouring it, and RestoreAll
 * replays those records and empties the list. The session therefore holds at most one highlighted
 * set at a time, and RestoreAll must be called to put the colours back when finished.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;
using Pelbedex.TM1.BestPractices;

namespace Pelbedex.TM1.BestPractices
{
    /// Remembers the interior and font colour of each highlighted cell so they can be
    /// put back when the highlight moves or is cleared.
    public sealed class HighlightSession
    {
        private readonly List<Saved> _saved = new List<Saved>();

        public void MoveTo(Worksheet sheet, IEnumerable<string> localAddresses)
        {
            RestoreAll();
            if (sheet == null || localAddresses == null)
                return;

            // Colours are HTML colour strings parsed by ColorTranslator.FromHtml; a non-empty
            // global setting replaces each default separately.
            var backColour = Constants.BestPracticeCheckHighlightBackgroundColour;
            var fontColour = Constants.BestPracticeCheckHighlightFontColour;

            // Cell background/font settings override the built-in defaults when provided.
            if (!string.IsNullOrEmpty(AddIn.GetGlobals().BestPracticeCheckBackgroundColour))
            {
                backColour = AddIn.GetGlobals().BestPracticeCheckBackgroundColour;
            }
            if (!string.IsNullOrEmpty(AddIn.GetGlobals().BestPracticeCheckFontColour))
            {
                fontColour = AddIn.GetGlobals().BestPracticeCheckFontColour;
            }

            foreach (var address in localAddresses)
            {
                try
                {
                    Range cell = sheet.Range[address];
                    // The record is added before recolouring, so a cell whose recolouring throws
                    // is still restored later; a failure on one address is logged and the rest are
                    // still highlighted.
                    _saved.Add(new Saved
                    {
                        Cell = cell,
                        Interior = Convert.ToInt32(cell.Interior.ColorIndex),
                        InteriorColour = cell.Interior.Color,
                        Font = Convert.ToInt32(cell.Font.ColorIndex),
                        FontColour = cell.Font.Color,
                    });

                    cell.Interior.Color = System.Drawing.ColorTranslator.FromHtml(backColour);
                    cell.Font.Color = System.Drawing.ColorTranslator.FromHtml(fontColour);
                }
                catch (Exception ex)
                {
                    AddIn.Error(ex, "Could not highlight cell {0}", address);
                }
            }
        }

        public void RestoreAll()
        {
            // Replayed newest first, so a cell saved more than once ends with its earliest colours.
            foreach (var s in System.Linq.Enumerable.Reverse(_saved))
            {
                try
                {
                    // Both the palette index and the actual colour were saved, so a cell with no
                    // fill or an automatic font colour is reset to that state instead of to a
                    // fixed colour.
                    if (s.Interior == (int)XlColorIndex.xlColorIndexNone)
                    {
                        s.Cell.Interior.ColorIndex = XlColorIndex.xlColorIndexNone;
                    }
                    else
                    {
                        s.Cell.Interior.Color = s.InteriorColour;
                    }

                    if (s.Font == (int)XlColorIndex.xlColorIndexAutomatic)
                    {
                        s.Cell.Font.ColorIndex = XlColorIndex.xlColorIndexAutomatic;
                    }
                    else
                    {
                        s.Cell.Font.Color = s.FontColour;
                    }
                }
                catch (Exception ex)
                {
                    AddIn.Error(ex, "Could not restore highlighted cell {0}");
                }
            }
            // Clearing the list means a second RestoreAll does nothing.
            _saved.Clear();
        }

        private sealed class Saved
        {
            public Range Cell;
            public object InteriorColour;
            public int Interior;

            public object FontColour;
            public int Font;
        }
    }
}
