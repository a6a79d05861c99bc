// Stand-in for Excel's object model (Microsoft.Office.Interop.Excel), written from the add-in's calls: workbooks, sheets, names, styles, windows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Core = Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public class Workbooks : IEnumerable
    {
        readonly Application app;
        internal readonly List<Workbook> Items = new List<Workbook>();
        int count;
        internal Workbooks(Application app) { this.app = app; }

        internal Workbook Create()
        {
            var book = new Workbook(app, "Book" + ++count);
            Items.Add(book);
            app.Book = book;
            return book;
        }

        // A new workbook with one sheet, made active.
        public Workbook Add(object Template = null)
        {
            var book = Create();
            book.Active = book.AddSheet(0);
            return book;
        }

        // Only a workbook already open under that file name; the stand-in reads no files.
        public Workbook Open(string Filename, params object[] Args) =>
            Items.FirstOrDefault(b => Refs.Same(b.FullName, System.IO.Path.GetFullPath(Filename))) ?? throw new NotSupportedException("The Excel stand-in reads no workbook files: " + Filename);

        public Workbook this[object Index] => Index is string name ? Items.First(b => Refs.Same(b.Name, name)) : Items[Convert.ToInt32(Index) - 1];

        public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
    }

    public interface _Workbook
    {
        void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null);
        void SaveAs(object Filename = null, params object[] Args);
        void SaveCopyAs(object Filename = null);
        void Protect(object Password = null, object Structure = null, object Windows = null);
        void Unprotect(object Password = null);
    }

    public class Workbook : _Workbook
    {
        internal readonly Application App;
        internal readonly List<object> Items = new List<object>();
        internal readonly List<DefinedName> NameList = new List<DefinedName>();
        internal readonly Dictionary<string, Vbe.Interop.CodeModule> Modules = new Dictionary<string, Vbe.Interop.CodeModule>(StringComparer.OrdinalIgnoreCase);
        internal readonly Window Window;
        internal object Active;
        int sheets;

        internal Workbook(Application app, string name)
        {
            App = app;
            Name = name;
            Window = new Window(this);
        }

        internal string NextCodeName() => "Sheet" + ++sheets;

        internal Worksheet AddSheet(int at)
        {
            string name = NextCodeName();
            var sheet = new Worksheet(this, name, name);
            Items.Insert(at, sheet);
            return sheet;
        }

        // Sheet1 (2), Sheet1 (3) ... for a copy.
        internal string FreeName(string name)
        {
            string free = name;
            for (int i = 2; Items.Any(s => Refs.Same(SheetName(s), free)); i++) free = name + " (" + i + ")";
            return free;
        }

        internal static string SheetName(object sheet) => sheet is Worksheet w ? w.Name : ((Chart)sheet).Name;

        public string Name { get; private set; }
        public string Path { get; private set; } = "";
        public string FullName => Path == "" ? Name : System.IO.Path.Combine(Path, Name);
        public string FullNameURLEncoded => FullName;
        public bool IsAddin { get; set; }
        public bool Saved { get; set; } = true;
        public bool HasPassword { get; }
        public bool HasVBProject => Modules.Values.Any(m => m.Code != "");
        public bool ProtectStructure { get; private set; }
        public Application Application => App;
        public Sheets Sheets => new Sheets(this, () => Items);
        public Sheets Worksheets => new Sheets(this, () => Items.OfType<Worksheet>());
        public Sheets Charts => new Sheets(this, () => Items.OfType<Chart>());
        public Names Names => new Names(this, null);
        public dynamic ActiveSheet => Active;
        public Styles Styles { get; } = new Styles();
        public dynamic BuiltinDocumentProperties { get; } = new Core.DocumentProperties();
        public dynamic CustomDocumentProperties { get; } = new Core.DocumentProperties();
        public Vbe.Interop.VBProject VBProject => new Vbe.Interop.VBProject(this);

        public void Activate() => App.Book = this;
        public dynamic LinkSources(object Type = null) => null; // the model holds no links to other workbooks
        public void Protect(object Password = null, object Structure = null, object Windows = null) => ProtectStructure = Refs.Bool(Structure, true);
        public void Unprotect(object Password = null) => ProtectStructure = false;

        // Takes the new name and folder; the stand-in writes no file.
        public void SaveAs(object Filename = null, params object[] Args)
        {
            string file = System.IO.Path.GetFullPath(Convert.ToString(Filename));
            Name = System.IO.Path.GetFileName(file);
            Path = System.IO.Path.GetDirectoryName(file);
            Saved = true;
        }

        public void SaveCopyAs(object Filename = null) => throw new NotSupportedException("The Excel stand-in writes no workbook files.");
        public void ExportAsFixedFormat(XlFixedFormatType Type, params object[] Args) => throw new NotSupportedException("The Excel stand-in writes no PDF files.");

        public void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null)
        {
            App.Workbooks.Items.Remove(this);
            if (App.Book == this) App.Book = App.Workbooks.Items.LastOrDefault();
        }
    }

    // Sheets, Worksheets or Charts of a workbook, or the sheets picked by an array of names.
    public class Sheets : IEnumerable
    {
        readonly Workbook book;
        readonly Func<IEnumerable<object>> list;
        internal Sheets(Workbook book, Func<IEnumerable<object>> list) { this.book = book; this.list = list; }

        public int Count => list().Count();

        [IndexerName("Default")]
        public dynamic this[object Index] => get__Default(Index);
        public Indexer<dynamic> Item => new Indexer<dynamic>((a, b, c, d, e) => get__Default(a));

        public dynamic get__Default(object Index)
        {
            if (Index is Array names)
            {
                var picked = names.Cast<object>().Select(n => (object)get__Default(n)).ToList();
                return new Sheets(book, () => picked);
            }
            return Index is string name ? list().First(s => Refs.Same(Workbook.SheetName(s), name)) : list().ElementAt(Convert.ToInt32(Index) - 1);
        }

        // A new sheet before or after the one given, else before the active sheet; it becomes active.
        public dynamic Add(object Before = null, object After = null, object Count = null, object Type = null)
        {
            int at = !Refs.Missing(Before) ? book.Items.IndexOf(Before) : !Refs.Missing(After) ? book.Items.IndexOf(After) + 1 : Math.Max(0, book.Items.IndexOf(book.Active));
            var sheet = book.AddSheet(at);
            sheet.Activate();
            return sheet;
        }

        public void Select(object Replace = null) => ((dynamic)list().First()).Activate();

        public IEnumerator GetEnumerator() => list().ToList().GetEnumerator();
    }

    public class Names : IEnumerable
    {
        readonly Workbook book;
        readonly Worksheet scope;
        internal Names(Workbook book, Worksheet scope) { this.book = book; this.scope = scope; }

        // A workbook's names include those of its sheets; a sheet's names are its own.
        IEnumerable<DefinedName> List => book.NameList.Where(n => scope == null || n.Scope == scope);

        public int Count => List.Count();

        // RefersTo is a Range, or text: "=Sheet1!$A$1:$B$2" becomes a reference, anything else is kept as written.
        // An existing name of the same scope is replaced.
        public Name Add(object Name = null, object RefersTo = null, params object[] Args)
        {
            string name = Convert.ToString(Name);
            book.NameList.RemoveAll(n => n.Scope == scope && Refs.Same(n.Short, name));
            string text = RefersTo as string;
            var context = scope ?? book.Active as Worksheet ?? book.Items.OfType<Worksheet>().First();
            var target = RefersTo as Range ?? (text != null && text.StartsWith("=") ? Refs.Parse(context, text) : null);
            var defined = new DefinedName { Book = book, Scope = scope, Short = name, Target = target?.Clone(), Text = target == null ? Convert.ToString(RefersTo) : null };
            book.NameList.Add(defined);
            return defined;
        }

        // By position or by name (a sheet's names also by their short name); throws for a missing name, as Excel does.
        public Name Item(object Index = null, object IndexLocal = null, object RefersTo = null)
        {
            if (!(Index is string name)) return List.ElementAt(Convert.ToInt32(Index) - 1);
            return List.FirstOrDefault(n => Refs.Same(n.Name, name)) ?? (scope == null ? null : List.FirstOrDefault(n => Refs.Same(n.Short, name)))
                ?? throw new ArgumentException("No defined name " + name);
        }

        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();
    }

    public interface Name
    {
        string Name { get; }
        dynamic RefersTo { get; }
        Range RefersToRange { get; }
        string Value { get; }
        void Delete();
    }

    // A defined name: of the workbook (Scope null) or of a sheet, whose Name reads Sheet1!Short.
    internal class DefinedName : Name
    {
        internal Workbook Book;
        internal Worksheet Scope;
        internal string Short;
        internal Range Target;
        internal string Text;

        public string Name => Scope == null ? Short : Refs.Quote(Scope.Name) + "!" + Short;
        public dynamic RefersTo => Target == null ? Text : "=" + string.Join(",", Target.Areas.Select(a => Refs.Quote(Target.Sheet.Name) + "!" + Refs.Format(a, true, true)));
        public Range RefersToRange => Target?.Clone() ?? throw new InvalidOperationException("The name " + Name + " refers to no range.");
        public string Value => RefersTo;
        public void Delete() => Book.NameList.Remove(this);

        internal void Break()
        {
            Target = null;
            Text = "=#REF!";
        }
    }

    // The workbook's cell styles; a new workbook has the Normal style.
    public class Styles
    {
        readonly Dictionary<string, Style> items = new Dictionary<string, Style>(StringComparer.OrdinalIgnoreCase) { { "Normal", new Style() } };
        public Style this[object Index] => items[(string)Index];
    }

    public class Style
    {
        readonly Dictionary<string, object> format = new Dictionary<string, object>();
        public Font Font => new Font(k => format.TryGetValue(k, out var v) ? v : Cell.Defaults[k], (k, v) => { if (v == null) format.Remove(k); else format[k] = v; });
    }

    // A chart sheet; the model has no way to create one, so Charts stays empty.
    public class Chart
    {
        readonly Workbook book;
        internal Chart(Workbook book, string name) { this.book = book; Name = name; }
        public string Name { get; }
        public XlSheetVisibility Visible { get; set; } = XlSheetVisibility.xlSheetVisible;

        public void Activate()
        {
            book.Active = this;
            book.Activate();
        }

        public void Select(object Replace = null) => Activate();
    }

    public class Window
    {
        readonly Workbook book;
        internal Window(Workbook book) { this.book = book; }
        public bool DisplayGridlines { get; set; } = true;
        public int ScrollRow { get; set; } = 1;
        public int ScrollColumn { get; set; } = 1;
        public Range RangeSelection => (book.Active as Worksheet)?.Selection;
    }
}
