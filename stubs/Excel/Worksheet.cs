// Stand-in for Excel's object model (Microsoft.Office.Interop.Excel), written from the add-in's calls: Worksheet and what hangs off it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    public delegate void DocEvents_ChangeEventHandler(Range Target);

    public interface _Worksheet
    {
        Indexer<Range> Range { get; }
        dynamic OLEObjects(object Index = null);
        dynamic PivotTables(object Index = null);
        void Protect(params object[] Args);
        void Unprotect(object Password = null);
    }

    // A sheet holds its cells sparsely by (row, column), plus hidden rows and columns, column widths and conditional formats.
    public class Worksheet : _Worksheet
    {
        internal const double StandardWidth = 8.43, PointsPerCharacter = 6, RowHeight = 15;
        internal Workbook Book;
        internal Dictionary<(int, int), Cell> Data = new Dictionary<(int, int), Cell>();
        internal readonly HashSet<int> HiddenRows = new HashSet<int>(), HiddenColumns = new HashSet<int>();
        internal readonly Dictionary<int, double> Widths = new Dictionary<int, double>();
        internal readonly List<FormatCondition> Conditions = new List<FormatCondition>();
        internal readonly OLEObjects Oles = new OLEObjects();
        internal Range Selection;

        internal Worksheet(Workbook book, string name, string codeName)
        {
            Book = book;
            Name = name;
            CodeName = codeName;
            Selection = new Range(this, 1, 1);
            PageSetup = new PageSetup(this);
        }

        public event DocEvents_ChangeEventHandler Change;
        internal void RaiseChange(Range target) => Change?.Invoke(target);

        public string Name { get; set; }
        public string CodeName { get; }
        public dynamic Parent => Book;
        public Application Application => Book.App;
        public int Index => Book.Items.IndexOf(this) + 1;
        public XlSheetVisibility Visible { get; set; } = XlSheetVisibility.xlSheetVisible;
        public bool ProtectContents { get; private set; }
        public Shapes Shapes { get; } = new Shapes();
        public PageSetup PageSetup { get; }
        public CustomProperties CustomProperties { get; } = new CustomProperties();
        public Names Names => new Names(Book, this);
        public Range Cells => new Range(this, new[] { Rect.All }, 'c');
        public Range Rows => new Range(this, new[] { Rect.All }, 'r');
        public Range Columns => new Range(this, new[] { Rect.All }, 'l');

        public Range UsedRange
        {
            get
            {
                var used = Data.Where(kv => !kv.Value.Empty).Select(kv => kv.Key).ToList();
                return used.Count == 0 ? new Range(this, 1, 1)
                    : new Range(this, new[] { new Rect(used.Min(k => k.Item1), used.Min(k => k.Item2), used.Max(k => k.Item1), used.Max(k => k.Item2)) });
            }
        }

        // Range["A1:B2"], Range["Name"], Range[cell1, cell2] (the rectangle spanning both).
        public Indexer<Range> Range => new Indexer<Range>((a, b, c, d, e) => get_Range(a, b));
        public Range get_Range(object Cell1, object Cell2 = null)
        {
            Range Resolve(object cell) => cell as Range ?? Refs.Parse(this, Convert.ToString(cell)) ?? throw new ArgumentException("Not a reference: " + cell);
            var first = Resolve(Cell1);
            if (Refs.Missing(Cell2)) return first;
            var span = first.Areas.Concat(Resolve(Cell2).Areas).Aggregate((x, y) => x.Span(y));
            return new Range(this, new[] { span });
        }

        // References, names and constants; the model calculates no formulas, so anything else gives Excel's #NAME? error value.
        public dynamic Evaluate(object Name)
        {
            string text = Convert.ToString(Name).Trim().TrimStart('=');
            var range = Refs.Parse(this, text);
            if (range != null) return range;
            if (text.Length > 1 && text[0] == '"' && text[text.Length - 1] == '"') return text.Substring(1, text.Length - 2).Replace("\"\"", "\"");
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
            return -2146826259;
        }

        public void Calculate() => Book.App.RaiseSheetCalculate(this);

        public void Activate()
        {
            Book.Active = this;
            Book.Activate();
        }

        public void Select(object Replace = null) => Activate();

        public void Delete()
        {
            int at = Book.Items.IndexOf(this);
            Book.Items.Remove(this);
            Book.NameList.RemoveAll(n => n.Scope == this);
            foreach (var n in Book.NameList.Where(n => n.Target?.Sheet == this)) n.Break();
            if (Book.Active == this) Book.Active = Book.Items.Count == 0 ? null : Book.Items[Math.Min(at, Book.Items.Count - 1)];
        }

        // Before or after a sheet (of this or another workbook); with neither, into a new workbook.
        (Workbook, int) Place(object before, object after)
        {
            var sheet = (Refs.Missing(before) ? after : before) as Worksheet;
            if (sheet == null) return (Book.App.Workbooks.Create(), 0);
            return (sheet.Book, sheet.Book.Items.IndexOf(sheet) + (Refs.Missing(before) ? 1 : 0));
        }

        public void Copy(object Before = null, object After = null)
        {
            var (book, at) = Place(Before, After);
            var copy = new Worksheet(book, book.FreeName(Name), book.NextCodeName());
            copy.Data = Data.ToDictionary(kv => kv.Key, kv => kv.Value.Clone());
            copy.HiddenRows.UnionWith(HiddenRows);
            copy.HiddenColumns.UnionWith(HiddenColumns);
            foreach (var w in Widths) copy.Widths[w.Key] = w.Value;
            foreach (var n in Book.NameList.Where(n => n.Scope == this).ToList())
                book.NameList.Add(new DefinedName { Book = book, Scope = copy, Short = n.Short, Text = n.Text, Target = n.Target?.Sheet == this ? new Range(copy, n.Target.Areas) : n.Target?.Clone() });
            book.Items.Insert(at, copy);
            copy.Activate();
        }

        public void Move(object Before = null, object After = null)
        {
            var (book, at) = Place(Before, After);
            if (book == Book && Book.Items.IndexOf(this) < at) at--;
            Book.Items.Remove(this);
            if (Book.Active == this) Book.Active = Book.Items.FirstOrDefault();
            foreach (var n in Book.NameList.Where(n => n.Scope == this).ToList())
            {
                Book.NameList.Remove(n);
                book.NameList.Add(n);
                n.Book = book;
            }
            Book = book;
            book.Items.Insert(at, this);
            Activate();
        }

        public void Protect(params object[] Args) => ProtectContents = true;
        public void Unprotect(object Password = null) => ProtectContents = false;
        public dynamic OLEObjects(object Index = null) => Oles;
        public dynamic PivotTables(object Index = null) => new PivotTables();
        public void ExportAsFixedFormat(XlFixedFormatType Type, params object[] Args) => throw new NotSupportedException("The Excel stand-in writes no PDF files.");

        internal Cell Get(int r, int c) => Data.TryGetValue((r, c), out var cell) ? cell : null;

        internal Cell At(int r, int c)
        {
            if (!Data.TryGetValue((r, c), out var cell)) Data[(r, c)] = cell = new Cell();
            return cell;
        }

        internal object Format(int r, int c, string key) => Get(r, c) is Cell cell && cell.Format.TryGetValue(key, out var v) ? v : Cell.Defaults[key];

        internal void SetFormat(int r, int c, string key, object value)
        {
            if (value == null) Get(r, c)?.Format.Remove(key);
            else At(r, c).Format[key] = value;
        }

        // What typing does: "=..." is a formula, number text (unless the cell is formatted as text "@") a number, "" empty;
        // numbers are kept as double and dates as their serial number.
        internal void Put(int r, int c, object value)
        {
            var cell = At(r, c);
            cell.Value = null;
            cell.Formula = null;
            var code = value == null ? TypeCode.Empty : Type.GetTypeCode(value.GetType());
            if (value is string s)
            {
                if (s.Length > 1 && s[0] == '=') cell.Formula = s;
                else if (s != "" && !"@".Equals(Format(r, c, "NumberFormat")) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)
                    && !double.IsNaN(d) && !double.IsInfinity(d)) cell.Value = d;
                else if (s != "") cell.Value = s;
            }
            else if (value is DateTime t) cell.Value = t.ToOADate();
            else if (code >= TypeCode.SByte && code <= TypeCode.Decimal) cell.Value = Convert.ToDouble(value);
            else cell.Value = value;
            Book.Saved = false;
        }

        // The shown text: numbers through a plain number format (0.00, #,##0, 0%), otherwise as they are.
        internal string Display(int r, int c)
        {
            object value = Get(r, c)?.Value;
            string format = (string)Format(r, c, "NumberFormat");
            if (value is double d && Regex.IsMatch(format, @"^[0#,.%]+$")) return d.ToString(format, CultureInfo.CurrentCulture);
            return Refs.Text(value, CultureInfo.CurrentCulture);
        }

        internal void Clear(Rect a, bool contents, bool formats)
        {
            foreach (var key in Data.Keys.Where(k => a.Contains(k.Item1, k.Item2)).ToList())
            {
                var cell = Data[key];
                if (contents) { cell.Value = null; cell.Formula = null; }
                if (formats) cell.Format.Clear();
                if (cell.Empty) Data.Remove(key);
            }
        }

        internal double Width(int c) => Widths.TryGetValue(c, out double w) ? w : StandardWidth;
        internal double ColumnPoints(int c) => HiddenColumns.Contains(c) ? 0 : Width(c) * PointsPerCharacter;
        internal double RowPoints(int r) => HiddenRows.Contains(r) ? 0 : RowHeight;

        // Inserts (n > 0) or deletes (n < 0) |n| rows (or columns) at position 'at', across rows/columns lo..hi of the other direction.
        // Cells, names, conditional formats and the formula references of the workbook move with them; a reference to a deleted
        // cell becomes #REF!. Inserted cells take the formats of the row (column) before them, or after with xlFormatFromRightOrBelow.
        internal void Shift(bool rows, int at, int n, int lo, int hi, int origin)
        {
            int end = at - n - 1, max = rows ? Rect.MaxRow : Rect.MaxCol;
            int? Moved(int p) => n > 0 ? (p >= at ? p + n : p) : p < at ? p : p > end ? p + n : (int?)null;
            bool Across(int q) => q >= lo && q <= hi;

            var data = new Dictionary<(int, int), Cell>();
            foreach (var kv in Data)
            {
                int p = rows ? kv.Key.Item1 : kv.Key.Item2, q = rows ? kv.Key.Item2 : kv.Key.Item1;
                int? m = Across(q) ? Moved(p) : p;
                if (m <= max) data[rows ? (m.Value, q) : (q, m.Value)] = kv.Value;
            }
            Data = data;

            if (n > 0)
            {
                int from = origin == (int)XlInsertFormatOrigin.xlFormatFromRightOrBelow ? at + n : at - 1;
                foreach (var kv in Data.Where(kv => (rows ? kv.Key.Item1 : kv.Key.Item2) == from && Across(rows ? kv.Key.Item2 : kv.Key.Item1) && kv.Value.Format.Count > 0).ToList())
                    for (int p = at; p < at + n; p++)
                        At(rows ? p : kv.Key.Item1, rows ? kv.Key.Item2 : p).Format = new Dictionary<string, object>(kv.Value.Format);
            }

            if (lo == 1 && hi == (rows ? Rect.MaxCol : Rect.MaxRow))
            {
                var hidden = rows ? HiddenRows : HiddenColumns;
                var kept = hidden.Select(Moved).Where(p => p <= max).Select(p => p.Value).ToList();
                hidden.Clear();
                hidden.UnionWith(kept);
                if (!rows)
                {
                    var widths = Widths.ToList();
                    Widths.Clear();
                    foreach (var w in widths)
                        if (Moved(w.Key) is int c && c <= max) Widths[c] = w.Value;
                }
            }

            bool MoveAreas(Range range)
            {
                for (int i = 0; i < range.Areas.Count; i++)
                {
                    var a = range.Areas[i];
                    if (!Across(rows ? a.C1 : a.R1) || !Across(rows ? a.C2 : a.R2)) continue;
                    int first = Math.Min(Moved(rows ? a.R1 : a.C1) ?? at, max), last = Math.Min(Moved(rows ? a.R2 : a.C2) ?? at - 1, max);
                    if (last < first) return false;
                    range.Areas[i] = rows ? new Rect(first, a.C1, last, a.C2) : new Rect(a.R1, first, a.R2, last);
                }
                return true;
            }
            foreach (var name in Book.NameList.Where(x => x.Target?.Sheet == this).ToList())
                if (!MoveAreas(name.Target)) name.Break();
            Conditions.RemoveAll(f => !MoveAreas(f.AppliesTo));

            foreach (var sheet in Book.Items.OfType<Worksheet>())
                foreach (var cell in sheet.Data.Values.Where(x => x.Formula != null))
                    cell.Formula = Refs.Rewrite(cell.Formula, (string s, ref int row, ref int column, bool absRow, bool absColumn, int part) =>
                    {
                        if (s == null ? sheet != this : !Refs.Same(s, Name)) return true;
                        int p = rows ? row : column;
                        if (!Across(rows ? column : row)) return true;
                        if (Moved(p) is int m) p = m <= max ? m : 0;
                        else if (part == 0) return false;
                        else p = part < 0 ? at : at - 1;
                        if (rows) row = p; else column = p;
                        return p > 0;
                    });
        }
    }

    public class PageSetup
    {
        readonly Worksheet sheet;
        internal PageSetup(Worksheet sheet) { this.sheet = sheet; }
        public dynamic Zoom { get; set; } = 100;
        public dynamic FitToPagesWide { get; set; } = 1;
        public dynamic FitToPagesTall { get; set; } = 1;
        public XlPageOrientation Orientation { get; set; } = XlPageOrientation.xlPortrait;
        public XlPaperSize PaperSize { get; set; } = XlPaperSize.xlPaperLetter;
        public double LeftMargin { get; set; } = 50.4;
        public double RightMargin { get; set; } = 50.4;
        public string PrintArea { get; set; } = "";
        public Pages Pages => new Pages(this);

        // Pages of the print area (or used range) on letter paper with 54-point top and bottom margins, at the zoom,
        // or at most FitToPagesWide by FitToPagesTall when Zoom is false.
        internal int Count()
        {
            var area = PrintArea == "" ? sheet.UsedRange : Refs.Parse(sheet, PrintArea);
            if (PrintArea == "" && sheet.Application.WorksheetFunction.CountA(area) == 0) return 0;
            bool landscape = Orientation == XlPageOrientation.xlLandscape;
            double width = (landscape ? 792 : 612) - LeftMargin - RightMargin, height = (landscape ? 612 : 792) - 108;
            double zoom = Zoom is bool ? 1 : Convert.ToDouble((object)Zoom) / 100;
            int wide = (int)Math.Ceiling(Convert.ToDouble((object)area.Width) * zoom / width), tall = (int)Math.Ceiling(Convert.ToDouble((object)area.Height) * zoom / height);
            if (Zoom is bool && !(FitToPagesWide is bool)) wide = Math.Min(wide, Convert.ToInt32((object)FitToPagesWide));
            if (Zoom is bool && !(FitToPagesTall is bool)) tall = Math.Min(tall, Convert.ToInt32((object)FitToPagesTall));
            return Math.Max(1, wide) * Math.Max(1, tall);
        }
    }

    public class Pages
    {
        readonly PageSetup setup;
        internal Pages(PageSetup setup) { this.setup = setup; }
        public int Count => setup.Count();
    }

    public class PivotTables
    {
        public int Count => 0; // the model holds no pivot tables
    }

    public class CustomProperties : IEnumerable
    {
        readonly List<CustomProperty> items = new List<CustomProperty>();
        public CustomProperty Add(string Name, object Value)
        {
            var property = new CustomProperty { Name = Name, Value = Value };
            items.Add(property);
            return property;
        }
        public IEnumerator GetEnumerator() => items.ToList().GetEnumerator();
    }

    public class CustomProperty
    {
        public string Name { get; internal set; }
        public dynamic Value { get; set; }
    }

    // ActiveX controls on a sheet; the model has no way to create one, so the collection stays empty.
    public class OLEObjects : IEnumerable
    {
        internal readonly List<OLEObject> Items = new List<OLEObject>();
        public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
    }

    public class OLEObject
    {
        readonly OLEObjects owner;
        internal OLEObject(OLEObjects owner, string name, string progID, object control) { this.owner = owner; Name = name; this.progID = progID; Object = control; }
        public string Name { get; }
        public string progID { get; }
        public dynamic Object { get; }
        public ShapeRange ShapeRange { get; } = new ShapeRange();
        public dynamic Delete() => owner.Items.Remove(this);
    }

    public class WorksheetFunction
    {
        public double CountA(object Arg1) => Arg1 is Range range
            ? range.Areas.Sum(a => range.Sheet.Data.Count(kv => a.Contains(kv.Key.Item1, kv.Key.Item2) && (kv.Value.Value != null || kv.Value.Formula != null)))
            : Refs.Missing(Arg1) ? 0 : 1;
    }
}
