// Stand-in for Excel's object model (Microsoft.Office.Interop.Excel), written from the add-in's calls: Range.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Microsoft.Office.Interop.Excel
{
    // One or more rectangles (areas) on a sheet. Rows and Columns give the same cells seen as rows or columns:
    // that decides what Count, the indexer and foreach step through.
    public class Range : IEnumerable
    {
        internal readonly Worksheet Sheet;
        internal readonly List<Rect> Areas;
        readonly char mode; // 'c' cells, 'r' rows, 'l' columns

        internal Range(Worksheet sheet, IEnumerable<Rect> areas, char mode = 'c') { Sheet = sheet; Areas = areas.ToList(); this.mode = mode; }
        internal Range(Worksheet sheet, int row, int column) : this(sheet, new[] { new Rect(row, column, row, column) }) { }

        Rect A => Areas[0];
        internal Range Clone() => new Range(Sheet, Areas, mode);
        IEnumerable<(int, int)> Positions() => Areas.SelectMany(a => a.Cells());
        long Size => Areas.Sum(a => mode == 'r' ? a.Rows : mode == 'l' ? a.Cols : (long)a.Rows * a.Cols);

        public Worksheet Worksheet => Sheet;
        public Application Application => Sheet.Application;
        public int Row => A.R1;
        public int Column => A.C1;
        public int Count => (int)Size;
        public dynamic CountLarge => Size;
        public Range Cells => new Range(Sheet, Areas, 'c');
        public Range Rows => new Range(Sheet, Areas, 'r');
        public Range Columns => new Range(Sheet, Areas, 'l');
        public Range EntireRow => new Range(Sheet, Areas.Select(a => new Rect(a.R1, 1, a.R2, Rect.MaxCol)), 'r');
        public Range EntireColumn => new Range(Sheet, Areas.Select(a => new Rect(1, a.C1, Rect.MaxRow, a.C2)), 'l');

        [IndexerName("_Default")]
        public dynamic this[object RowIndex, object ColumnIndex = null] => At(RowIndex, ColumnIndex);
        public Indexer<dynamic> Item => new Indexer<dynamic>((r, c, x, y, z) => At(r, c));

        // [r, c] is the cell r rows and c columns into the range; [i] is the i-th row, column or cell (row by row).
        Range At(object row, object column)
        {
            var a = A;
            if (row is string text)
            {
                var p = Refs.Parse(Sheet, text).A;
                int dr = p.AllRows ? 0 : a.R1 - 1, dc = p.AllColumns ? 0 : a.C1 - 1;
                return new Range(Sheet, new[] { new Rect(p.R1 + dr, p.C1 + dc, p.R2 + dr, p.C2 + dc) }, mode);
            }
            int i = Convert.ToInt32(row);
            if (!Refs.Missing(column)) return new Range(Sheet, a.R1 + i - 1, a.C1 + Convert.ToInt32(column) - 1);
            if (mode == 'r') return new Range(Sheet, new[] { new Rect(a.R1 + i - 1, a.C1, a.R1 + i - 1, a.C2) }, 'r');
            if (mode == 'l') return new Range(Sheet, new[] { new Rect(a.R1, a.C1 + i - 1, a.R2, a.C1 + i - 1) }, 'l');
            return new Range(Sheet, a.R1 + (i - 1) / a.Cols, a.C1 + (i - 1) % a.Cols);
        }

        public Indexer<Range> Offset => new Indexer<Range>((r, c, x, y, z) => get_Offset(r, c));
        public Range get_Offset(object RowOffset = null, object ColumnOffset = null)
        {
            int dr = Refs.Int(RowOffset, 0), dc = Refs.Int(ColumnOffset, 0);
            return new Range(Sheet, Areas.Select(a => new Rect(a.R1 + dr, a.C1 + dc, a.R2 + dr, a.C2 + dc)));
        }

        public Indexer<Range> Resize => new Indexer<Range>((r, c, x, y, z) =>
            new Range(Sheet, new[] { new Rect(A.R1, A.C1, A.R1 + Refs.Int(r, A.Rows) - 1, A.C1 + Refs.Int(c, A.Cols) - 1) }));

        public AddressProperty Address => new AddressProperty(this);
        public string get_Address(object RowAbsolute = null, object ColumnAbsolute = null, object ReferenceStyle = null, object External = null, object RelativeTo = null)
        {
            string prefix = Refs.Bool(External, false) ? Refs.Quote(Sheet.Name, Sheet.Book.Name) + "!" : "";
            return string.Join(",", Areas.Select(a => prefix + Refs.Format(a, Refs.Bool(RowAbsolute, true), Refs.Bool(ColumnAbsolute, true))));
        }
        public string get_AddressLocal(object RowAbsolute = null, object ColumnAbsolute = null, object ReferenceStyle = null, object External = null, object RelativeTo = null) =>
            get_Address(RowAbsolute, ColumnAbsolute, ReferenceStyle, External, RelativeTo);

        // One cell reads as a value, several as a 1-based object[,] of the first area.
        public dynamic Value2 { get => Read(c => c?.Value); set => Write((object)value); }
        public dynamic Value { get => Read(c => c?.Value); set => Write((object)value); }
        public dynamic Formula
        {
            get => Read(c => c == null ? "" : c.Formula ?? Refs.Text(c.Value, System.Globalization.CultureInfo.InvariantCulture));
            set => Write((object)value);
        }
        public dynamic FormulaR1C1 { set { foreach (var (r, c) in Positions()) Sheet.Put(r, c, Refs.FromR1C1((string)value, r, c)); } }
        public dynamic HasFormula => Refs.Common(Positions().Select(p => (object)(Sheet.Get(p.Item1, p.Item2)?.Formula != null)));
        public dynamic Text => Refs.Common(Positions().Select(p => (object)Sheet.Display(p.Item1, p.Item2)));

        object Read(Func<Cell, object> read)
        {
            var a = A;
            if (a.Rows == 1 && a.Cols == 1) return read(Sheet.Get(a.R1, a.C1));
            var values = (object[,])Array.CreateInstance(typeof(object), new[] { a.Rows, a.Cols }, new[] { 1, 1 });
            foreach (var (r, c) in a.Cells()) values[r - a.R1 + 1, c - a.C1 + 1] = read(Sheet.Get(r, c));
            return values;
        }

        // An array goes cell by cell; one formula written to many cells moves with each cell, as in Excel.
        void Write(object value)
        {
            foreach (var a in Areas)
                foreach (var (r, c) in a.Cells())
                    Sheet.Put(r, c, value is Array values ? Refs.Element(values, r - a.R1, c - a.C1)
                        : value is string s && s.StartsWith("=") ? Refs.Move(s, r - a.R1, c - a.C1) : value);
        }

        // The stand-in calculates no formulas (the host works out the values of the registered functions).
        public dynamic Calculate() => null;

        // Host hook: stores the value the host worked out for each formula cell of the range, keeping the formula.
        public void SetCalculatedValue(object value)
        {
            foreach (var (r, c) in Positions()) Sheet.At(r, c).Value = value;
        }

        internal object GetFormat(string key) => Refs.Common(Positions().Select(p => Sheet.Format(p.Item1, p.Item2, key)));
        internal void SetFormat(string key, object value)
        {
            foreach (var (r, c) in Positions()) Sheet.SetFormat(r, c, key, value);
        }

        // Edges go to the cells on that side; inside lines are kept as the left or top edge of the cells after the first column or row.
        internal void SetEdge(XlBordersIndex index, string property, object value)
        {
            foreach (var a in Areas)
                foreach (var (r, c) in a.Cells())
                {
                    var edge = index == XlBordersIndex.xlInsideVertical ? (c > a.C1 ? XlBordersIndex.xlEdgeLeft : 0)
                        : index == XlBordersIndex.xlInsideHorizontal ? (r > a.R1 ? XlBordersIndex.xlEdgeTop : 0)
                        : index == XlBordersIndex.xlEdgeLeft && c == a.C1 || index == XlBordersIndex.xlEdgeTop && r == a.R1
                          || index == XlBordersIndex.xlEdgeBottom && r == a.R2 || index == XlBordersIndex.xlEdgeRight && c == a.C2 ? index : 0;
                    if (edge != 0) Sheet.SetFormat(r, c, "Border" + (int)edge + "." + property, value);
                }
        }

        public Interior Interior => new Interior(GetFormat, SetFormat);
        public Font Font => new Font(GetFormat, SetFormat);
        public Borders Borders => new Borders(this);
        public FormatConditions FormatConditions => new FormatConditions(this);
        public dynamic NumberFormat { get => GetFormat("NumberFormat"); set => SetFormat("NumberFormat", Convert.ToString((object)value)); }
        public dynamic HorizontalAlignment { get => GetFormat("HorizontalAlignment"); set => SetFormat("HorizontalAlignment", Convert.ToInt32((object)value)); }
        public dynamic WrapText { get => GetFormat("WrapText"); set => SetFormat("WrapText", Convert.ToBoolean((object)value)); }
        public dynamic IndentLevel { get => GetFormat("IndentLevel"); set => SetFormat("IndentLevel", Convert.ToInt32((object)value)); }

        // A range over whole rows of the sheet's height hides columns; any other range hides its rows.
        public dynamic Hidden
        {
            get => Areas.All(a => a.AllRows ? Enumerable.Range(a.C1, a.Cols).All(Sheet.HiddenColumns.Contains) : Enumerable.Range(a.R1, a.Rows).All(Sheet.HiddenRows.Contains));
            set
            {
                bool hide = Convert.ToBoolean((object)value);
                foreach (var a in Areas)
                    foreach (int i in a.AllRows ? Enumerable.Range(a.C1, a.Cols) : Enumerable.Range(a.R1, a.Rows))
                        if (hide) (a.AllRows ? Sheet.HiddenColumns : Sheet.HiddenRows).Add(i);
                        else (a.AllRows ? Sheet.HiddenColumns : Sheet.HiddenRows).Remove(i);
            }
        }

        public dynamic ColumnWidth
        {
            get => Refs.Common(Enumerable.Range(A.C1, A.Cols).Select(c => (object)Sheet.Width(c)));
            set
            {
                foreach (var a in Areas)
                    for (int c = a.C1; c <= a.C2; c++) Sheet.Widths[c] = Convert.ToDouble((object)value);
            }
        }

        // Columns take the width of their longest text in the range (the standard width when empty); row heights are not kept.
        public dynamic AutoFit()
        {
            if (mode == 'r') return true;
            var longest = Sheet.Data.Where(kv => Areas.Any(a => a.Contains(kv.Key.Item1, kv.Key.Item2)))
                .GroupBy(kv => kv.Key.Item2).ToDictionary(g => g.Key, g => g.Max(kv => Sheet.Display(kv.Key.Item1, kv.Key.Item2).Length));
            foreach (var a in Areas)
                for (int c = a.C1; c <= a.C2; c++) Sheet.Widths[c] = longest.TryGetValue(c, out int n) && n > 0 ? n : Worksheet.StandardWidth;
            return true;
        }

        // Points, from column widths and a fixed row height; hidden rows and columns take none.
        public dynamic Left => Enumerable.Range(1, A.C1 - 1).Sum(c => Sheet.ColumnPoints(c));
        public dynamic Top => Enumerable.Range(1, A.R1 - 1).Sum(r => Sheet.RowPoints(r));
        public dynamic Width => Enumerable.Range(A.C1, A.Cols).Sum(c => Sheet.ColumnPoints(c));
        public dynamic Height => Enumerable.Range(A.R1, A.Rows).Sum(r => Sheet.RowPoints(r));

        public dynamic Select()
        {
            Sheet.Activate();
            Sheet.Selection = new Range(Sheet, Areas);
            return true;
        }

        // The model does not calculate, so there is nothing to mark for recalculation.
        public void Dirty() { }

        public dynamic ClearContents() => Clear(true, false);
        public dynamic ClearFormats() => Clear(false, true);
        public dynamic Clear() => Clear(true, true);
        dynamic Clear(bool contents, bool formats)
        {
            foreach (var a in Areas) Sheet.Clear(a, contents, formats);
            return true;
        }

        // Without a destination the range goes on the application's clipboard for PasteSpecial.
        public dynamic Copy(object Destination = null)
        {
            if (Refs.Missing(Destination)) Sheet.Book.App.Clip = Clone();
            else ((Range)Destination).PasteFrom(this, true);
            return true;
        }

        public dynamic PasteSpecial(XlPasteType Paste = XlPasteType.xlPasteAll, XlPasteSpecialOperation Operation = XlPasteSpecialOperation.xlPasteSpecialOperationNone, object SkipBlanks = null, object Transpose = null)
        {
            PasteFrom(Sheet.Book.App.Clip, Paste == XlPasteType.xlPasteAll);
            return true;
        }

        // The source goes to the top-left of this range, repeated when this range is a whole multiple of it;
        // all = values, formulas (moved with the cells) and formats, otherwise formats only.
        void PasteFrom(Range source, bool all)
        {
            Rect s = source.A, d = A;
            int down = d.Rows % s.Rows == 0 ? d.Rows / s.Rows : 1, across = d.Cols % s.Cols == 0 ? d.Cols / s.Cols : 1;
            var items = source.Sheet.Data.Where(kv => s.Contains(kv.Key.Item1, kv.Key.Item2))
                .Select(kv => (r: kv.Key.Item1 - s.R1, c: kv.Key.Item2 - s.C1, cell: kv.Value.Clone())).ToList();
            for (int i = 0; i < down; i++)
                for (int j = 0; j < across; j++)
                {
                    int top = d.R1 + i * s.Rows, left = d.C1 + j * s.Cols;
                    Sheet.Clear(new Rect(top, left, top + s.Rows - 1, left + s.Cols - 1), all, true);
                    foreach (var item in items)
                    {
                        var cell = Sheet.At(top + item.r, left + item.c);
                        cell.Format = new Dictionary<string, object>(item.cell.Format);
                        if (!all) continue;
                        cell.Value = item.cell.Value;
                        cell.Formula = item.cell.Formula == null ? null : Refs.Move(item.cell.Formula, top - s.R1, left - s.C1);
                    }
                }
        }

        // Whole rows shift rows, whole columns shift columns; otherwise the direction given, or by the shape of the range.
        public dynamic Insert(object Shift = null, object CopyOrigin = null) =>
            Move(Shift, (int)XlInsertShiftDirection.xlShiftDown, 1, Refs.Int(CopyOrigin, (int)XlInsertFormatOrigin.xlFormatFromLeftOrAbove));
        public dynamic Delete(object Shift = null) => Move(Shift, (int)XlDeleteShiftDirection.xlShiftUp, -1, 0);
        dynamic Move(object shift, int down, int sign, int origin)
        {
            var a = A;
            bool rows = a.AllColumns || !a.AllRows && (Refs.Missing(shift) ? a.Cols >= a.Rows : Convert.ToInt32(shift) == down);
            Sheet.Shift(rows, rows ? a.R1 : a.C1, sign * (rows ? a.Rows : a.Cols), rows ? a.C1 : a.R1, rows ? a.C2 : a.R2, origin);
            return true;
        }

        public void ExportAsFixedFormat(XlFixedFormatType Type, params object[] Args) => throw new NotSupportedException("The Excel stand-in writes no PDF files.");

        public IEnumerator GetEnumerator() => Areas.SelectMany(a =>
            mode == 'r' ? Enumerable.Range(a.R1, a.Rows).Select(r => new Range(Sheet, new[] { new Rect(r, a.C1, r, a.C2) }, 'r'))
            : mode == 'l' ? Enumerable.Range(a.C1, a.Cols).Select(c => new Range(Sheet, new[] { new Rect(a.R1, c, a.R2, c) }, 'l'))
            : a.Cells().Select(p => new Range(Sheet, p.Item1, p.Item2))).GetEnumerator();
    }
}
