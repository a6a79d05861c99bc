/*
 * Keeps a short undo history per pivot form in one process-wide dictionary, keyed by workbook,
 * sheet and form id. Push records a snapshot together with a fingerprint of the form's editable
 * cells, taken when Push runs, so it must be called after the edit has reached the sheet. Undo
 * compares the live fingerprint with the newest entry's; only on a match does it pop entries,
 * restore each snapshot through MdxFormSink.Restore, and then rebuild the sheet once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Office.Interop.Excel;

namespace Pelbedex.TM1.AI.Tools.MdxForm
{
    // One snapshot of the pivot form - the complete read state needed to undo a step.
    public sealed class MdxUndoEntry
    {
        public SinkSnapshot Snapshot { get; set; }      // the form's state to Restore()
        public string Summary { get; set; }             // human line describing the step
        public string FingerprintAfter { get; set; }    // form content right after this step
    }

    //
    // A server-side view: its MDX, the structured MdxQuery, or both, plus the aliases
    // of its dimensions and columns in MDX order.
    //
    public sealed class ViewQuery
    {
        public string Mdx { get; set; }
        public MdxQuery Query { get; set; }
        /// <summary>
        /// Set only by the constructor, so it is never null; callers fill the list itself.
        /// </summary>
        public List<string> Aliases { get; private set; }

        public ViewQuery() { Aliases = new List<string>(); }
    }

    public static class MdxFormUndo
    {
        /// <summary>
        /// An eleventh Push drops the oldest entry, so Count never exceeds this.
        /// </summary>
        public const int MaxSteps = 10;

        public static void Push(Application app, MdxFormRef form,
                                SinkSnapshot snapshot, string summary)
        {
            if (snapshot == null) return;
            string after = LiveFingerprint(app, form.WorkbookName, form.SheetName, form.Id);
            // Nothing is recorded here, and any existing stack for the form is left as it was.
            if (after == null) return;      // changed the host or vanished - cannot tell
            List<MdxUndoEntry> list;
            if (!_stacks.TryGetValue(Key(form), out list))
                _stacks[Key(form)] = list = new List<MdxUndoEntry>();
            list.Add(new MdxUndoEntry { Snapshot = snapshot, Summary = summary, FingerprintAfter = after });
            if (list.Count > MaxSteps)      // keep at most MaxSteps, dropping the oldest
                list.RemoveAt(0);
        }

        // How many steps are left to undo.  Zero when Undo would say there is nothing to undo.
        public static int Count(MdxFormRef form)
        {
            List<MdxUndoEntry> list;
            return _stacks.TryGetValue(Key(form), out list) ? list.Count : 0;
        }

        // Undoes the last <steps> edits to this form.  The steps must be contiguous: the form's
        // current state has to be the one the last edit left it in, i.e. its fingerprint must
        // match that edit's FingerprintAfter.  If the user has edited by hand since (or
        // anything else changed the host), the entries describe a form that no longer exists,
        // so the whole stack is dropped rather than restoring over their work.  Returns null
        // on success, otherwise a message.
        public static string Undo(Application app, MdxFormRef form, int steps, List<MdxUndoEntry> undone)
        {
            List<MdxUndoEntry> list;
            if (!_stacks.TryGetValue(Key(form), out list) || list.Count == 0)
                return "No edits to undo on '" + form.Id + "'.";

            // The request is clamped to what exists: 0 or -3 becomes 1, and 25 with 4 entries
            // becomes 4.
            steps = Math.Max(1, Math.Min(steps, list.Count));
            MdxUndoEntry last = list[list.Count - 1];
            // Only the newest entry is compared. A form that can no longer be found gives null,
            // which never matches because Push never stores null, so a vanished form also clears
            // its history.
            if (LiveFingerprint(app, form.WorkbookName, form.SheetName, form.Id) != last.FingerprintAfter)
            {
                list.Clear();
                return "'" + form.Id + "' was changed since the last edit, so the undo history was cleared.";
            }

            // Entries are popped newest first, so snapshots are restored in reverse edit order and
            // appended to undone, which must not be null, in that same order.
            for (int i = 0; i < steps; i++)
            {
                MdxUndoEntry entry = list[list.Count - 1];
                list.RemoveAt(list.Count - 1);
                MdxFormSink.Restore(app, entry.Snapshot, false);
                undone.Add(entry);
            }
            // Rebuilt once after all restores rather than once per step.
            MdxFormSink.Rebuild(app, form.WorkbookName, form.SheetName);
            return null;
        }

        /// <summary>
        /// Parts are joined with '|'; case is ignored through the dictionary's comparer, not here.
        /// </summary>
        private static string Key(MdxFormRef f) { return f.WorkbookName + "|" + f.SheetName + "|" + f.Id; }

        // One string spanning the cells a user could edit - the anchor, the MDX cell, and
        // each arc's select, where and title cells - so editing underneath us anywhere in
        // the form is noticed.  The form is found by id.  Returns null when the form cannot
        // be found or read.
        private static string LiveFingerprint(Application app,
                                              string workbookName, string sheetName, string id)
        {
            try
            {
                MdxFormLocator.Invalidate();
                Workbook wb = MdxFormSink.Workbook(app, workbookName);
                Worksheet host = (Worksheet)wb.Worksheets[sheetName];
                MdxFormRef form = MdxFormLocator.Find(host).FirstOrDefault(f => string.Equals(f.Id, id, StringComparison.OrdinalIgnoreCase));
                if (form == null) return null;      // Restore would find nothing either

                // The MDX, select, where and title cells are read from MdxSheetName when it is
                // set, otherwise from the host sheet.
                Worksheet mdxHost = string.IsNullOrEmpty(form.MdxSheetName) ? host : (Worksheet)wb.Worksheets[form.MdxSheetName];
                var sb = new StringBuilder();
                sb.Append(MdxFormLocator.Formula(host, form.AnchorAddress)).Append('\n');
                if (!string.IsNullOrEmpty(form.MdxCellAddress))
                    sb.Append(MdxFormLocator.Formula(mdxHost, form.MdxCellAddress)).Append('\n');
                if (form.Arc != null)
                {
                    sb.Append(MdxFormLocator.Formula(mdxHost, form.Arc.SelectCell)).Append('\n');
                    sb.Append(MdxFormLocator.Formula(mdxHost, form.Arc.WhereCell)).Append('\n');
                    foreach (ArcTitle t in form.Arc.Titles)
                        sb.Append(t.SubnmCell).Append('=').Append(MdxFormLocator.Formula(mdxHost, t.SubnmCell)).Append('\n');
                }
                return sb.ToString();
            }
            catch
            {
                // Any failure, such as a missing workbook or sheet, yields null: Push then skips
                // recording, and Undo treats it as a change and clears the stack.
                return null;
            }
        }

        /// <summary>
        /// "Book1|Sheet1|F1" and "BOOK1|sheet1|f1" share one stack. Entries persist until they are
        /// undone, trimmed, or cleared.
        /// </summary>
        private static readonly Dictionary<string, List<MdxUndoEntry>> _stacks = new Dictionary<string, List<MdxUndoEntry>>(StringComparer.OrdinalIgnoreCase);
    }
}
