/*
 * Rebuilds descriptions of the MDXFORM blocks on one worksheet purely from the workbook's defined
 * names and the anchor formulas they point at. SheetNames collects every MDXFORM-related name that
 * resolves to a range on the sheet, keyed by its unqualified name. Find keeps the anchor names and
 * hands each to Locate, which parses the anchor's MDXFORM call and widens the block's bounds with
 * its backup, row-header and column-header names. FindCached puts a single static cache entry in
 * front of Find, and Pick and Touching choose among the blocks found; that cache is the only state
 * kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Excel;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace Pelbedex.TM1.AI.Tools.MdxForm
{
    // =====================================================================
    // MdxFormLocator — read the MDXFORM blocks of a sheet back from their
    // registered names. Every MDXFORM name that refers to THIS sheet becomes
    // an MdxFormRef: the anchor formula gives instance/writeBack, the MDX
    // argument gives the source kind, the extent names give the bounds.
    // =====================================================================
    public static class MdxFormLocator
    {
        /// <summary>
        /// Anchors are named MDXFORM.&lt;id&gt;, and a block's parts add suffixes such as .ROWS,
        /// .COLS, .DATA and .BACKUPS after the id.
        /// </summary>
        private const string Prefix = "MDXFORM";
        // Prefixes of the names a rendered form's slice, slicer and slicer label carry, followed by the form id.
        public const string NameSlice = "MDXFORMSLICE.";
        public const string NameSlicer = "MDXFORMSLICER.";
        public const string NameSlicerLabel = "MDXFORMSLICERLABEL.";
        /// <summary>
        /// Captures the first double-quoted argument of the first CellGetN, CellGetS or DimSiz
        /// call, ignoring case; the group allows doubled quotes, which is how a quote is written
        /// inside a formula string literal.
        /// </summary>
        private static readonly Regex CubePattern = new Regex(
            @"(?:CellGetN|CellGetS|DimSiz)\(\s*""((?:[^""]|"""")*)""", RegexOptions.IgnoreCase);

        /// <summary>Ids of the form names registered on this workbook,
        /// workbook-scope ones included.</summary>
        public static List<string> WorkbookIds(Workbook workbook)
        {
            var ids = new List<string>();
            foreach (Name n in workbook.Names)
            {
                // Sheet-qualified and workbook-scope names are compared on their unqualified part
                // with no de-duplication, so an id registered at both scopes is listed twice.
                var local = LocalName(n.Name);
                if (local.StartsWith("MDXFORMWB", StringComparison.OrdinalIgnoreCase)) ids.Add(local.Substring("MDXFORMWB".Length));
                else if (local.StartsWith(Prefix + ".", StringComparison.OrdinalIgnoreCase) && !IsSubName(local)) ids.Add(local.Substring((Prefix + ".").Length));
            }
            return ids;
        }

        /// <summary>
        /// Returns the cube text with doubled quotes collapsed, or null when no such call appears;
        /// null input is searched as empty. Example: for CellGetN("Plan ""A""", "x") the result is
        /// Plan "A".
        /// </summary>
        public static string CubeOf(string mdx)
        {
            var m = CubePattern.Match(mdx ?? "");
            return m.Success ? m.Groups[1].Value.Replace("\"\"", "\"") : null;
        }

        // --------------------------- cached -----------------------------
        // Recognition walks every name on the workbook. The last result is
        // cached, keyed by workbook, registered-name count, sheet name and
        // used range; Invalidate() drops it.
        private static string _cacheKey;
        /// <summary>
        /// One entry shared by every sheet and workbook, so alternating between two sheets rebuilds
        /// the list each time.
        /// </summary>
        private static List<MdxFormRef> _cacheVal;

        /// <summary>
        /// Returns the earlier list for an identical key without reading the anchors again. Edits
        /// that leave the workbook path, name count, sheet name and used-range address unchanged,
        /// such as retyping an MDXFORM argument, go unseen until Invalidate is called. Callers
        /// receive the cached instance itself, not a copy, and a sheet outside a workbook keys only
        /// on sheet name and used range.
        /// </summary>
        public static List<MdxFormRef> FindCached(Worksheet sheet)
        {
            var wb = sheet.Parent as Workbook;
            string used;
            // If reading UsedRange throws, the key uses an empty address instead of failing.
            try { used = sheet.UsedRange.Address[false, false, XlReferenceStyle.xlA1]; }
            catch { used = ""; }
            var key = (wb != null ? wb.FullName + "|" + wb.Names.Count : "") + "/" + sheet.Name + "/" + used;
            if (key == _cacheKey && _cacheVal != null) return _cacheVal;
            var val = Find(sheet);
            _cacheKey = key; _cacheVal = val;
            return val;
        }

        /// <summary>
        /// Call after adding, removing or redefining form names or editing anchor formulas, so the
        /// next FindCached rebuilds.
        /// </summary>
        public static void Invalidate() { _cacheKey = null; _cacheVal = null; }

        /// <summary>
        /// Returns one MdxFormRef per distinct id, in the dictionary's enumeration order, and never
        /// null. An anchor whose formula is not an MDXFORM call with at least three arguments is
        /// dropped, so the result can be shorter than the number of anchor names.
        /// </summary>
        public static List<MdxFormRef> Find(Worksheet sheet)
        {
            var result = new List<MdxFormRef>();
            var names = SheetNames(sheet);
            foreach (var kv in names)
            {
                var local = kv.Key;
                if (!local.StartsWith(Prefix + ".", StringComparison.OrdinalIgnoreCase) || IsSubName(local)) continue;
                var id = local.Substring((Prefix + ".").Length);
                // Ids compare without regard to case, matching the name dictionary, so MDXFORM.f1
                // and MDXFORM.F1 count once.
                if (result.Any(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase))) continue;
                var form = Locate(sheet, id, kv.Value, names);
                if (form != null) result.Add(form);
            }
            return result;
        }

        /// <summary>Resolve which block a per-form action means: the block
        /// whose extent covers the active cell; otherwise the only block;
        /// otherwise an error the user can act on. Never silently picks
        /// first.</summary>
        public static MdxFormRef Pick(IList<MdxFormRef> forms, Range activeCell, out string error)
        {
            error = null;
            // Each error begins with a code before the colon, followed by a message the user can
            // act on.
            if (forms.Count == 0) { error = "no_form_on_sheet: no MDXFORM block on this sheet"; return null; }
            if (activeCell != null)
            {
                var row = activeCell.Row;
                var col = activeCell.Column;
                // Where blocks overlap, the first in list order wins. Example: block A spans rows
                // 2–10 and columns 1–4, and the active cell is C5 (row 5, column 3), so A is
                // returned even when other blocks exist.
                var covering = forms.FirstOrDefault(f =>
                    row >= f.Top && row <= f.Bottom && col >= f.Left && col <= f.Right);
                if (covering != null) return covering;
            }
            // A single block is chosen even when the active cell lies outside it or is null.
            if (forms.Count == 1) return forms[0];
            error = "form_not_active_cell: " + forms.Count + " forms (" +
                    string.Join(", ", forms.Select(f => f.Id)) + ") and the active cell is not inside one; " +
                    "select a cell of the form or pass the form_id";
            return null;
        }

        /// <summary>The MDXFORM block a range (a chart source range in
        /// practice) touches, if any — used to warn that a chart is lost on
        /// rebuild. Null when the range isn't inside any block.</summary>
        public static MdxFormRef Touching(Range range)
        {
            // Any COM failure, such as a name that no longer resolves, ends the search with null
            // rather than an exception.
            try
            {
                var ws = range.Worksheet;
                var app = ws.Application;
                // Calls Find, not FindCached, so the check reads current names. Only rendered
                // blocks carry these addresses, so an unrendered block, or a range that meets only
                // the anchor or backup rows, is never reported.
                foreach (var f in Find(ws))
                    foreach (var a in new[] { f.ColumnHeadersAddress, f.RowHeadersAddress, f.DataAddress })
                    {
                        if (string.IsNullOrEmpty(a)) continue;
                        var span = (Range)ws.Range[a];
                        // Intersect gives null when the ranges share no cell; the first block with
                        // any overlap is returned.
                        if (app.Intersect(span, range) != null) return f;
                    }
            }
            catch { }
            return null;
        }
        public static string LostOnRebuildNote(Range range)
        {
            var f = Touching(range);
            // Empty when no block is touched, so callers can append the note without checking.
            return f == null ? "" : "it lies inside form " + f.Id + "'s render and will not survive RebuildMdxForm";
        }

        /// <summary>True when any form name on this sheet refers here — the
        /// blocks that need the background refresh.</summary>
        public static bool SheetHasActiveForms(Worksheet sheet)
        {
            // Counts any name prefixed MDXFORM., part names included, without checking the anchor
            // formula, so it can be true where Find returns no block.
            return ActiveFormV2.ActiveForm.ActiveForms.TryGetValue(Addin.ActiveFormMdxBuilder.SheetFullPath(sheet), out var slices) && slices.Count > 0;
        }

        public static Dictionary<string, Range> SheetNames(Worksheet sheet)
        {
            // Keys ignore case, matching how the application treats defined names.
            var map = new Dictionary<string, Range>(StringComparer.OrdinalIgnoreCase);
            var wb = sheet.Parent as Workbook;
            if (wb == null) return map;
            foreach (Name n in wb.Names)
            {
                var local = LocalName(n.Name);
                // A cheap text filter applied before RefersToRange is touched; any name containing
                // MDXFORM passes, part names included.
                if (local.IndexOf(Prefix, StringComparison.OrdinalIgnoreCase) < 0 && !local.StartsWith("MDXFORMWB", StringComparison.OrdinalIgnoreCase)) continue;
                Range r;
                // Names that refer to constants, formulas or deleted cells have no range; those
                // throw here and are skipped.
                try { r = n.RefersToRange; } catch { continue; }
                // The match is on sheet name only.
                if (r == null || r.Worksheet.Name != sheet.Name) continue;
                // A sheet-qualified name always replaces an earlier entry for the same local name,
                // while a workbook-scope one only fills an empty slot, so the sheet-level name
                // wins whatever order the two come in.
                if (!map.ContainsKey(local) || n.Name.Contains("!")) map[local] = r;
            }
            return map;
        }

        /// <summary>
        /// Case-insensitive substring test: MDXFORM.A.ROWS, MDXFORM.A.COLS and MDXFORM.A.DATA count
        /// as part names, while MDXFORM.A and MDXFORM.A.BACKUPS do not.
        /// </summary>
        public static bool IsSubName(string local)
        {
            var up = local.ToUpperInvariant();
            return up.Contains(".ROWS") || up.Contains(".COLS") || up.Contains(".DATA");
        }

        /// <summary>
        /// Builds a block from its anchor range and the part names, or returns null when the
        /// anchor's top-left cell lacks an MDXFORM call with at least three arguments. Argument 1
        /// gives the instance and argument 2 the MDX source; optional argument 3 gives write-back
        /// and argument 5 a format range.
        /// </summary>
        private static MdxFormRef Locate(Worksheet sheet, string id, Range anchor, Dictionary<string, Range> names)
        {
            var anchorCell = (Range)anchor.Cells[1, 1];
            var args = FormulaParts.CallArgs(anchorCell.Formula as string, "MDXFORM");
            if (args == null || args.Count < 3) return null;

            var form = new MdxFormRef { Id = id };
            form.WorkbookName = sheet.Parent is Workbook wb ? wb.Name : null;
            form.SheetName = sheet.Name;
            form.AnchorAddress = anchorCell.Address[false, false, XlReferenceStyle.xlA1];
            form.Instance = EvalText(sheet, args[1]);
            // Write-back stays on unless a fourth argument exists and trims to exactly 0, so an
            // empty or unreadable argument leaves it on.
            form.WriteBack = args.Count < 4 || EvalText(sheet, args[3]).Trim() != "0";
            // Bounds start as the anchor range's own extent, in 1-based rows and columns.
            form.Top = anchor.Row;
            form.Bottom = anchor.Row + anchor.Rows.Count - 1;
            form.Left = anchor.Column;
            form.Right = anchor.Column + anchor.Columns.Count - 1;

            // A backups name can only pull Top upward; it never moves Top down.
            if (names.TryGetValue("MDXFORM." + id + ".BACKUPS", out var backups)) form.Top = Math.Min(form.Top, backups.Row);
            // Rendered needs only the row-header name; without a column-header name as well, the
            // header, data and chart addresses stay null.
            form.Rendered = names.TryGetValue("MDXFORM." + id + ".ROWS", out var rows);
            if (form.Rendered && names.TryGetValue("MDXFORM." + id + ".COLS", out var cols))
            {
                // Worked example: ROWS = A5:B9 and COLS = C3:F4 give data C5:F9 and chart source
                // A4:F9, and they raise Bottom and Right to at least 9 and 6.
                var rowsBottom = rows.Row + rows.Rows.Count - 1;
                var colsRight = cols.Column + cols.Columns.Count - 1;
                var data = (Range)sheet.Cells[rows.Row, cols.Column];
                var dataBottom = (Range)sheet.Cells[rowsBottom, colsRight];
                form.RowHeadersAddress = rows.Address[false, false, XlReferenceStyle.xlA1];
                form.ColumnHeadersAddress = cols.Address[false, false, XlReferenceStyle.xlA1];
                form.DataAddress = sheet.Range[data, dataBottom].Address[false, false, XlReferenceStyle.xlA1];
                // Chart source: from the corner beside the last column-header row to the data's far corner.
                var chartCorner = (Range)sheet.Cells[cols.Row + cols.Rows.Count - 1, rows.Column];
                form.ChartSourceAddress = sheet.Range[chartCorner, dataBottom].Address[false, false, XlReferenceStyle.xlA1];
                form.Bottom = Math.Max(form.Bottom, rowsBottom);
                form.Right = Math.Max(form.Right, colsRight);
            }

            // Optional format range (sixth argument): kept only when it
            // is 7 rows by 2 columns.
            if (args.Count > 5 && !string.IsNullOrWhiteSpace(args[5]))
            {
                try
                {
                    // When Evaluate yields an error value or text instead of a Range, the match
                    // fails and the format stays unset; the range may sit on another sheet, so its
                    // sheet name is kept too.
                    if (sheet.Evaluate(args[5]) is Range fmtRange && fmtRange.Rows.Count == 7 && fmtRange.Columns.Count == 2)
                    {
                        form.FormatSheetName = fmtRange.Worksheet.Name;
                        form.FormatAddress = fmtRange.Address[false, false, XlReferenceStyle.xlA1];
                    }
                }
                catch { }
            }

            Range mdxCell = null;
            // Argument 2 is tried as a reference first; a string literal or a text-returning
            // formula gives no range and becomes an other-formula source whose MDX is its
            // evaluated text.
            try { mdxCell = sheet.Evaluate(args[2]) as Range; } catch { }
            if (mdxCell == null)
            {
                form.Kind = MdxSourceKind.OtherFormula;
                form.Mdx = EvalText(sheet, args[2]);
                return form;
            }
            // Only the first cell of a multi-cell reference is read.
            mdxCell = (Range)mdxCell.Cells[1, 1];
            Worksheet mdxSheet = mdxCell.Worksheet;
            form.MdxSheetName = mdxSheet.Name;
            form.MdxCellAddress = mdxCell.Address[false, false, XlReferenceStyle.xlA1];
            form.MdxFormula = mdxCell.Formula as string ?? "";
            // Mdx holds the cell's value and MdxFormula its formula text; a null value reads as
            // empty.
            form.Mdx = Convert.ToString(mdxCell.Value2) ?? "";

            // HasFormula is matched as a bool, so any non-bool result also classes the cell as a
            // literal.
            if (!(mdxCell.HasFormula is bool has) || !has)
            {
                form.Kind = MdxSourceKind.Literal;
                return form;
            }
            // A formula: a recognised composed source, else another formula.
            form.Arc = ArcComposed.Recognize(form.MdxFormula, a => Formula(mdxSheet, a));
            form.Kind = form.Arc != null ? MdxSourceKind.Composed : MdxSourceKind.OtherFormula;
            return form;
        }

        /// <summary>Text of an argument: a string literal's content, else its
        /// evaluated value, else empty.</summary>
        private static string EvalText(Worksheet sheet, string argRef)
        {
            // A quoted literal is taken as written, without evaluation.
            var lit = FormulaParts.StringLiteral(argRef);
            if (lit != null) return lit;
            try
            {
                var v = sheet.Evaluate(argRef);
                var r = v as Range;
                // A reference yields its cell value and any other result is converted directly;
                // null gives empty.
                return Convert.ToString(r != null ? r.Value2 : v) ?? "";
            }
            catch { return ""; }
        }

        /// <summary>Formula text of the cell at an address, else empty; used
        /// for composed ingestion.</summary>
        public static string Formula(Worksheet sheet, string address)
        {
            // A bad address, or a Formula that is not a single string, yields empty.
            try { return (sheet.Range[address].Formula as string) ?? ""; }
            catch { return ""; }
        }

        // Name without its sheet qualifier ('Sheet'!MDXFORM.id -> MDXFORM.id).
        private static string LocalName(string registeredName)
        {
            // Uses the last '!', so an exclamation mark inside a quoted sheet name does not cut
            // the result short; null gives empty.
            var bang = (registeredName ?? "").LastIndexOf('!');
            return bang < 0 ? registeredName ?? "" : registeredName.Substring(bang + 1);
        }
    }
}
