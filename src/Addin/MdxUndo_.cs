/*
 * Keeps a capped stack of worksheet snapshots for each key built from three strings, and rolls
 * them back on request. StoreEntry pushes a snapshot, CountEntries reports the stack size, and
 * RollbackSteps pops entries onto the caller's redo list while restoring each one. All of this
 * state lives in one static dictionary that the three methods share.
 */
using System;
using System.Collections.Generic;
using Pelbedex.TM1.AI.Tools.MdxForm;
using Microsoft.Office.Interop.Excel;

namespace Addin
{
    internal sealed class CacheEntry
    {
        public SheetData Request;
        public string Value;
        public string Formula;
        public CacheEntry()
        {
        }
    }

    internal static class FormulaCache
    {
        public const int MaxEntries = 10;
        /// <summary>
        /// Keys compare case-insensitively, so names that differ only in case share one history.
        /// </summary>
        private static readonly Dictionary<string, List<CacheEntry>> Entries =
            new Dictionary<string, List<CacheEntry>>(StringComparer.OrdinalIgnoreCase);

        private static string CubeKey(string server, string workbook, string cube)
            => server + Localization.Messages.Separator() + workbook + Localization.Messages.Separator() + cube;

        public static void StoreEntry(Application thisApp, SheetData request, string formula)
        {
            if (request == null) return;
            // Title, Caption and Footer fill the slots where RollbackSteps passes server, workbook
            // and cube, so these must agree or the entries are never found.
            var value = WorksheetHelper.GetFormFingerprint(thisApp, request.Title, request.Caption, request.Footer, request.FirstRow, request.LastRow);
            if (value == null) return; // error: no take
            var cubeKey = CubeKey(request.Title, request.Caption, request.Footer);
            if (!Entries.TryGetValue(cubeKey, out var operations)) Entries[cubeKey] = operations = new List<CacheEntry>();
            var op = new CacheEntry{ Request = request, Formula = formula, Value = value };
            operations.Add(op);
            // At most MaxEntries are kept; the eleventh store drops the oldest entry at index 0.
            if (operations.Count > MaxEntries) operations.RemoveAt(0); // remove first: maximum reached
        }

        public static int CountEntries(string server, string workbook, string cube)
        {
            if (!Entries.TryGetValue(CubeKey(server, workbook, cube), out var operations)) 
                return 0;
            return operations.Count;
        }

        public static string RollbackSteps(
            Application thisApp,
            string server, string workbook, string cube, 
            int steps, List<CacheEntry> redo
        )
        {
            if (!Entries.TryGetValue(CubeKey(server, workbook, cube), out var operations) || operations.Count==0)
                return Localization.Messages.UndoNotAvailable() + cube + Localization.Messages.UndoNotAvailableEnd();
            var marker = WorksheetHelper.GetProtectedSheetMarker(WorksheetHelper.GetWorksheet(thisApp, server, workbook));
            if (marker != null) return marker;
            // Clamps steps to the range 1 to Count; with 3 entries, 0 becomes 1 and 7 becomes 3.
            steps = Math.Max(1, Math.Min(steps, operations.Count));
            var peak = operations[operations.Count - 1];
            // Only the newest snapshot is compared; a mismatch discards the whole history for this
            // key.
            if (WorksheetHelper.GetFormFingerprint(thisApp, server, workbook, cube, peak.Request.FirstRow, peak.Request.LastRow)
                != peak.Value)
            {
                operations.Clear();
                return Localization.Messages.CubeChanged() + cube + Localization.Messages.CubeChangedEnd();
            }
            // Pops newest first, so redo receives entries in reverse storage order.
            for (var ix = 0; ix < steps; ix++)
            {
                var item = operations[operations.Count - 1];
                operations.RemoveAt(operations.Count - 1);
                WorksheetHelper.RestoreState(thisApp, item.Request, false);
                redo.Add(item);
            }
            MdxFormSink.Rebuild(thisApp, server, workbook);
            // A null return means success; any other return value is a message.
            return null;
        }
    }
}
