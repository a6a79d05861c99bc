// Stand-in for Excel's object model (Microsoft.Office.Interop.Excel), written from the add-in's calls: cells, rectangles, A1 text and parameterized properties.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    // A parameterized property (X[...] in the interop): indexing it runs the getter with the arguments given.
    public class Indexer<T>
    {
        readonly Func<object, object, object, object, object, T> get;
        internal Indexer(Func<object, object, object, object, object, T> get) { this.get = get; }
        public T this[object a, object b = null, object c = null, object d = null, object e = null] => get(a, b, c, d, e);
    }

    // Range.Address: Address[...] takes the arguments of get_Address; read bare, it is the default ($A$1) address.
    public class AddressProperty : Indexer<string>
    {
        internal AddressProperty(Range range) : base(range.get_Address) { }
        public static implicit operator string(AddressProperty address) => address.ToString();
        public override string ToString() => this[null];
    }

    // A rectangle of cells, 1-based and inclusive.
    internal struct Rect
    {
        public const int MaxRow = 1048576, MaxCol = 16384;
        public static readonly Rect All = new Rect(1, 1, MaxRow, MaxCol);
        public readonly int R1, C1, R2, C2;
        public Rect(int r1, int c1, int r2, int c2) { R1 = Math.Min(r1, r2); R2 = Math.Max(r1, r2); C1 = Math.Min(c1, c2); C2 = Math.Max(c1, c2); }
        public int Rows => R2 - R1 + 1;
        public int Cols => C2 - C1 + 1;
        public bool AllColumns => C1 == 1 && C2 == MaxCol;
        public bool AllRows => R1 == 1 && R2 == MaxRow;
        public bool Contains(int r, int c) => r >= R1 && r <= R2 && c >= C1 && c <= C2;
        public bool Overlaps(Rect b) => b.R1 <= R2 && b.R2 >= R1 && b.C1 <= C2 && b.C2 >= C1;
        public Rect Common(Rect b) => new Rect(Math.Max(R1, b.R1), Math.Max(C1, b.C1), Math.Min(R2, b.R2), Math.Min(C2, b.C2));
        public Rect Span(Rect b) => new Rect(Math.Min(R1, b.R1), Math.Min(C1, b.C1), Math.Max(R2, b.R2), Math.Max(C2, b.C2));
        public IEnumerable<(int, int)> Cells()
        {
            for (int r = R1; r <= R2; r++)
                for (int c = C1; c <= C2; c++)
                    yield return (r, c);
        }
    }

    // What a sheet stores for one cell: a value (the constant, or the last result the host set for a formula), a formula and formats by key.
    internal class Cell
    {
        public static readonly Dictionary<string, object> Defaults = new Dictionary<string, object>
        {
            { "NumberFormat", "General" }, { "HorizontalAlignment", (int)XlHAlign.xlHAlignGeneral }, { "WrapText", false }, { "IndentLevel", 0 },
            { "Interior.Color", 16777215.0 }, { "Interior.ColorIndex", (int)XlColorIndex.xlColorIndexNone },
            { "Font.Color", 0.0 }, { "Font.ColorIndex", (int)XlColorIndex.xlColorIndexAutomatic }, { "Font.Bold", false }, { "Font.Italic", false },
            { "Font.Size", 11.0 }, { "Font.Name", "Calibri" },
        };
        public object Value;
        public string Formula;
        public Dictionary<string, object> Format = new Dictionary<string, object>();
        public bool Empty => Value == null && Formula == null && Format.Count == 0;
        public Cell Clone() => new Cell { Value = Value, Formula = Formula, Format = new Dictionary<string, object>(Format) };
    }

    // Called for each cell reference in a formula; it may change row and column, and returns false when the reference is lost (#REF!).
    // part is -1 for the first cell of a range (A1 in A1:B2), 1 for the last, 0 for a single cell.
    internal delegate bool RefMap(string sheet, ref int row, ref int column, bool absRow, bool absColumn, int part);

    internal static class Refs
    {
        static readonly Regex PartRx = new Regex(@"^(?:(?:'((?:[^']|'')+)'|([^'!]+))!)?(\$?[A-Za-z]{0,3}\$?\d*)(?::(\$?[A-Za-z]{0,3}\$?\d*))?$");
        static readonly Regex EndRx = new Regex(@"^\$?([A-Za-z]*)\$?(\d*)$");
        static readonly Regex CellRx = new Regex(@"""(?:[^""]|"""")*""|(?<![\w.$])((?:'(?:[^']|'')+'|[A-Za-z_][\w.]*)!)?(\$?)([A-Za-z]{1,3})(\$?)(\d+)(?![\w(!])");
        static readonly Regex R1C1Rx = new Regex(@"""(?:[^""]|"""")*""|(?<![\w.$])[Rr](\[-?\d+\]|\d+)?[Cc](\[-?\d+\]|\d+)?(?![\w(!])");

        internal static bool Missing(object o) => o == null || o is System.Reflection.Missing;
        internal static int Int(object o, int otherwise) => Missing(o) ? otherwise : Convert.ToInt32(o);
        internal static bool Bool(object o, bool otherwise) => Missing(o) ? otherwise : Convert.ToBoolean(o);
        internal static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        internal static string Letters(int column)
        {
            string s = "";
            for (; column > 0; column = (column - 1) / 26) s = (char)('A' + (column - 1) % 26) + s;
            return s;
        }

        internal static int Column(string letters) => letters.ToUpperInvariant().Aggregate(0, (c, ch) => c * 26 + ch - 'A' + 1);

        static bool Plain(string name) => Regex.IsMatch(name, @"^[A-Za-z_][\w.]*$");

        // Sheet1, 'My Sheet', or [Book1]Sheet1 / '[Book 1]Sheet1' when a workbook is given.
        internal static string Quote(string sheet, string book = null)
        {
            string s = book == null ? sheet : "[" + book + "]" + sheet;
            return Plain(sheet) && (book == null || Plain(book)) ? s : "'" + s.Replace("'", "''") + "'";
        }

        // $A$1, $A$1:$B$2, $5:$14 for whole rows, $A:$C for whole columns.
        internal static string Format(Rect a, bool absRow, bool absColumn)
        {
            string R(int r) => (absRow ? "$" : "") + r;
            string C(int c) => (absColumn ? "$" : "") + Letters(c);
            if (a.AllColumns) return R(a.R1) + ":" + R(a.R2);
            if (a.AllRows) return C(a.C1) + ":" + C(a.C2);
            string first = C(a.C1) + R(a.R1);
            return a.Rows == 1 && a.Cols == 1 ? first : first + ":" + C(a.C2) + R(a.R2);
        }

        // Reads reference text (A1, $A$1:B2, 5:14, A:C, Sheet1!A1, 'My Sheet'!A1,B3, a defined name, with or without a leading =)
        // against the sheet ctx; null when the text is no reference.
        internal static Range Parse(Worksheet ctx, string text)
        {
            Worksheet sheet = null;
            var areas = new List<Rect>();
            foreach (string part in Split(text.Trim().TrimStart('=')).Select(p => p.Trim()))
            {
                var m = PartRx.Match(part);
                Worksheet ws = ctx;
                if (m.Success && (m.Groups[1].Success || m.Groups[2].Success))
                {
                    string name = Regex.Replace(m.Groups[1].Success ? m.Groups[1].Value.Replace("''", "'") : m.Groups[2].Value, @"^\[[^\]]*\]", "");
                    ws = ctx.Book.Items.OfType<Worksheet>().FirstOrDefault(s => Same(s.Name, name));
                }
                var p = m.Success ? End(m.Groups[3].Value) : (0, 0);
                var q = m.Success && m.Groups[4].Success ? End(m.Groups[4].Value) : p;
                bool isRange = m.Groups[4].Success && (p.Item1 > 0) == (q.Item1 > 0) && (p.Item2 > 0) == (q.Item2 > 0) && (p.Item1 > 0 || p.Item2 > 0);
                if (ws != null && m.Success && (isRange || !m.Groups[4].Success && p.Item1 > 0 && p.Item2 > 0))
                {
                    areas.Add(new Rect(p.Item1 == 0 ? 1 : p.Item1, p.Item2 == 0 ? 1 : p.Item2, q.Item1 == 0 ? Rect.MaxRow : q.Item1, q.Item2 == 0 ? Rect.MaxCol : q.Item2));
                    sheet = ws;
                    continue;
                }
                var defined = FindName(ctx, part);
                if (defined?.Target == null) return null;
                areas.AddRange(defined.Target.Areas);
                sheet = defined.Target.Sheet;
            }
            return sheet == null ? null : new Range(sheet, areas);
        }

        // Row and column of one end of a reference; 0 where the text leaves it out or it is outside the sheet.
        static (int, int) End(string text)
        {
            var m = EndRx.Match(text);
            int column = m.Groups[1].Length == 0 ? 0 : Column(m.Groups[1].Value), row = 0;
            if (column > Rect.MaxCol || m.Groups[2].Length > 0 && !(int.TryParse(m.Groups[2].Value, out row) && row >= 1 && row <= Rect.MaxRow)) return (0, 0);
            return (row, column);
        }

        static IEnumerable<string> Split(string text)
        {
            int start = 0;
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\'') quoted = !quoted;
                else if (text[i] == ',' && !quoted) { yield return text.Substring(start, i - start); start = i + 1; }
            }
            yield return text.Substring(start);
        }

        // A name seen from the sheet: the sheet's own name first, then a workbook name, then a full name such as Sheet1!Abc.
        internal static DefinedName FindName(Worksheet ctx, string name) =>
            ctx.Book.NameList.FirstOrDefault(n => n.Scope == ctx && Same(n.Short, name))
            ?? ctx.Book.NameList.FirstOrDefault(n => n.Scope == null && Same(n.Short, name))
            ?? ctx.Book.NameList.FirstOrDefault(n => Same(n.Name, name));

        // Passes each A1 cell reference of a formula (outside string literals) through map.
        internal static string Rewrite(string formula, RefMap map)
        {
            string sheet = null;
            return CellRx.Replace(formula, m =>
            {
                if (!m.Groups[3].Success || !int.TryParse(m.Groups[5].Value, out int row)) return m.Value;
                int column = Column(m.Groups[3].Value);
                if (row < 1 || row > Rect.MaxRow || column > Rect.MaxCol) return m.Value;
                bool second = m.Index > 0 && formula[m.Index - 1] == ':';
                if (m.Groups[1].Success) sheet = m.Groups[1].Value.TrimEnd('!').Trim('\'').Replace("''", "'");
                else if (!second) sheet = null;
                int part = second ? 1 : m.Index + m.Length < formula.Length && formula[m.Index + m.Length] == ':' ? -1 : 0;
                if (!map(sheet, ref row, ref column, m.Groups[2].Length > 0, m.Groups[4].Length > 0, part)) return m.Groups[1].Value + "#REF!";
                return m.Groups[1].Value + m.Groups[2].Value + Letters(column) + m.Groups[4].Value + row;
            });
        }

        // The formula as Excel writes it rows and columns further on: relative references move, absolute ones stay.
        internal static string Move(string formula, int rows, int columns) => rows == 0 && columns == 0 ? formula : Rewrite(formula,
            (string s, ref int row, ref int column, bool absRow, bool absColumn, int part) =>
            {
                if (!absRow) row += rows;
                if (!absColumn) column += columns;
                return row >= 1 && row <= Rect.MaxRow && column >= 1 && column <= Rect.MaxCol;
            });

        // An R1C1 formula written into the cell at row, column, in A1 form.
        internal static string FromR1C1(string formula, int row, int column) => R1C1Rx.Replace(formula, m =>
            m.Value[0] == '"' ? m.Value : R1C1Part(m.Groups[2].Value, column, true) + R1C1Part(m.Groups[1].Value, row, false));

        static string R1C1Part(string text, int at, bool letters)
        {
            bool abs = text != "" && text[0] != '[';
            int n = text == "" ? at : abs ? int.Parse(text) : at + int.Parse(text.Trim('[', ']'));
            return (abs ? "$" : "") + (letters ? Letters(n) : n.ToString(CultureInfo.InvariantCulture));
        }

        // The element of a written array for the cell i rows and j columns into the range; a one-row or one-column array repeats.
        internal static object Element(Array values, int i, int j)
        {
            int rows = values.Rank == 1 ? 1 : values.GetLength(0), columns = values.GetLength(values.Rank - 1);
            if (rows == 1) i = 0;
            if (columns == 1) j = 0;
            if (i >= rows || j >= columns) return null;
            return values.Rank == 1 ? values.GetValue(values.GetLowerBound(0) + j) : values.GetValue(values.GetLowerBound(0) + i, values.GetLowerBound(1) + j);
        }

        // The value shared by all, or null when they differ (as Excel reads a property over a mixed range).
        internal static object Common(IEnumerable<object> values)
        {
            object first = null;
            bool any = false;
            foreach (var v in values)
            {
                if (!any) { first = v; any = true; }
                else if (!Equals(first, v)) return null;
            }
            return first;
        }

        internal static string Text(object value, IFormatProvider culture) =>
            value == null ? "" : value is bool b ? (b ? "TRUE" : "FALSE") : Convert.ToString(value, culture);
    }
}
