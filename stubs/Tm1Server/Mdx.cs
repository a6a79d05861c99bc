// Stands in for a TM1 server's MDX engine (the set and query shapes the add-in sends) for the add-in's tests and host example.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Tm1Server
{
    public class MdxException : Exception
    {
        public MdxException(string message) : base(message) { }
    }

    // A set: its tuples and the dimensions (one hierarchy each) that the tuples run over.
    public class Set : List<Element[]>
    {
        public List<Dimension> Dims;
        public Set(List<Dimension> dims, IEnumerable<Element[]> tuples = null) { Dims = dims; if (tuples != null) AddRange(tuples); }
    }

    public class Query
    {
        public Cube Cube;
        public List<Set> Axes = new List<Set>();
        public Element[] Where;
    }

    public class Mdx
    {
        public class Token
        {
            public char Kind; // N bracketed name, I identifier, S string, D number, P punctuation
            public string Text;
            public override string ToString() => Kind == 'N' ? "[" + Text + "]" : Text;
        }

        // A calculated member's expression, evaluated per cell.
        public class Calc
        {
            public List<Token> Tokens;
            public Mdx Owner;
            public object Evaluate(Cube cube, Element[] context) => new Mdx(Owner.model, Owner.privates, Tokens, Owner.calcs).Number(cube, context);
        }

        readonly Model model;
        readonly Func<Dimension, List<Subset>> privates;
        readonly List<Element> calcs;
        readonly List<Token> tokens;
        int pos;
        Cube numberCube;
        Element[] numberContext;

        // privates: the user's private subsets of a dimension, found before the public ones.
        public Mdx(Model model, Func<Dimension, List<Subset>> privates, string text) : this(model, privates, Tokenize(text), new List<Element>()) { }

        Mdx(Model model, Func<Dimension, List<Subset>> privates, List<Token> tokens, List<Element> calcs)
        {
            this.model = model; this.privates = privates; this.tokens = tokens; this.calcs = calcs;
        }

        static List<Token> Tokenize(string s)
        {
            var list = new List<Token>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '[' || c == '\'' || c == '"')
                {
                    char close = c == '[' ? ']' : c;
                    var sb = new StringBuilder();
                    i++;
                    while (true)
                    {
                        if (i >= s.Length) throw new MdxException("Unterminated name or string in MDX");
                        if (s[i] == close && i + 1 < s.Length && s[i + 1] == close) { sb.Append(close); i += 2; continue; }
                        if (s[i] == close) { i++; break; }
                        sb.Append(s[i++]);
                    }
                    list.Add(new Token { Kind = c == '[' ? 'N' : 'S', Text = sb.ToString() });
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
                {
                    int start = i;
                    while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                    list.Add(new Token { Kind = 'D', Text = s.Substring(start, i - start) });
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    int start = i;
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '$')) i++;
                    list.Add(new Token { Kind = 'I', Text = s.Substring(start, i - start) });
                }
                else { list.Add(new Token { Kind = 'P', Text = c.ToString() }); i++; }
            }
            return list;
        }

        // ---- token helpers ----

        Token Peek(int ahead = 0) => pos + ahead < tokens.Count ? tokens[pos + ahead] : null;
        bool Is(string text, int ahead = 0) { var t = Peek(ahead); return t != null && t.Kind != 'N' && t.Kind != 'S' && string.Equals(t.Text, text, StringComparison.OrdinalIgnoreCase); }
        bool Accept(string text) { if (!Is(text)) return false; pos++; return true; }
        void Expect(string text) { if (!Accept(text)) throw Syntax(); }
        Token Next() { var t = Peek() ?? throw Syntax(); pos++; return t; }
        MdxException Syntax() => new MdxException("Syntax error at or near: '" + (Peek()?.ToString() ?? "end of statement") + "'");
        void End() { if (Peek() != null) throw Syntax(); }

        static readonly string[] Keywords = { "ON", "FROM", "WHERE", "SELECT", "WITH", "MEMBER", "AS", "NON", "EMPTY", "COLUMNS", "ROWS" };

        static MdxException NotFound(string name) => new MdxException("\"" + name + "\" can not be found");

        // ---- entry points ----

        public Set ParseSet()
        {
            var set = ToSet(Expr());
            End();
            return set;
        }

        public Query ParseQuery()
        {
            var q = new Query();
            if (Accept("WITH"))
            {
                while (Accept("MEMBER"))
                {
                    var parts = Path();
                    Expect("AS");
                    List<Token> body;
                    if (Peek()?.Kind == 'S') body = Tokenize(Next().Text);
                    else
                    {
                        int start = pos, depth = 0;
                        while (Peek() != null && !(depth == 0 && (Is(",") || Is("MEMBER") || Is("SELECT"))))
                        {
                            if (Is("(") || Is("{")) depth++;
                            if (Is(")") || Is("}")) depth--;
                            pos++;
                        }
                        body = tokens.GetRange(start, pos - start);
                    }
                    while (Accept(",")) { Next(); Expect("="); Next(); }
                    var dim = model.Dimension(parts[0]) ?? throw NotFound("[" + parts[0] + "]");
                    calcs.Add(new Element { Name = parts.Last(), Type = "Numeric", Dimension = dim, Calc = new Calc { Tokens = body, Owner = this } });
                }
            }
            Expect("SELECT");
            var axes = new List<(int, Set, bool)>();
            while (true)
            {
                bool nonEmpty = Accept("NON") && Accept("EMPTY");
                var set = ToSet(Expr());
                Expect("ON");
                var t = Next();
                int n = Is("(") ? -1 : t.Kind == 'D' ? int.Parse(t.Text) : t.Text.ToUpperInvariant() == "COLUMNS" ? 0 : t.Text.ToUpperInvariant() == "ROWS" ? 1 : t.Text.ToUpperInvariant() == "PAGES" ? 2 : -2;
                if (n == -1) { Expect("("); n = int.Parse(Next().Text); Expect(")"); }
                if (n < 0) throw new MdxException("Unknown axis: " + t.Text);
                axes.Add((n, set, nonEmpty));
                if (!Accept(",")) break;
            }
            Expect("FROM");
            var cubeName = Next().Text;
            q.Cube = model.Cube(cubeName) ?? throw NotFound("[" + cubeName + "]");
            if (Accept("WHERE"))
            {
                var w = Expr();
                q.Where = w is Element e ? new[] { e } : w is Element[] tuple ? tuple : throw new MdxException("WHERE must name a tuple");
            }
            End();
            q.Axes = axes.OrderBy(a => a.Item1).Select(a => a.Item2).ToList();
            foreach (var a in axes.Where(a => a.Item3)) NonEmpty(q, q.Axes.IndexOf(a.Item2));
            return q;
        }

        // Drops the tuples of an axis whose cells are all empty.
        static void NonEmpty(Query q, int axis)
        {
            var set = q.Axes[axis];
            var others = q.Axes.Where((a, i) => i != axis).ToList();
            var keep = set.Where(t => Cells.Combinations(others).Any(combo => !Cells.IsEmpty(Cells.Value(q.Cube, Cells.FullTuple(q.Cube, q.Where, combo.Concat(new[] { t })))))).ToList();
            set.Clear();
            set.AddRange(keep);
        }

        // ---- set expressions ----

        object Expr()
        {
            var v = Term();
            while (true)
            {
                if (Accept("+")) v = Union(ToSet(v), ToSet(Term()));
                else if (Accept("-") || Accept("EXCEPT")) v = Except(ToSet(v), ToSet(Term()));
                else if (Accept("*")) v = CrossJoin(ToSet(v), ToSet(Term()));
                else return v;
            }
        }

        object Term()
        {
            object v;
            var t = Peek() ?? throw Syntax();
            if (Accept("{"))
            {
                var set = new Set(null);
                if (!Is("}"))
                    do
                    {
                        var s = ToSet(Expr());
                        if (set.Dims == null) set.Dims = s.Dims;
                        set.AddRange(s);
                    } while (Accept(","));
                Expect("}");
                if (set.Dims == null) set.Dims = new List<Dimension>();
                v = set;
            }
            else if (Accept("("))
            {
                var items = new List<object> { Expr() };
                while (Accept(",")) items.Add(Expr());
                Expect(")");
                v = items.Count == 1 ? items[0] : items.SelectMany(i => i is Element[] a ? a : new[] { ToMember(i) }).ToArray();
            }
            else if (t.Kind == 'I' && Is("(", 1) && !Keywords.Contains(t.Text.ToUpperInvariant())) { pos++; v = Function(t.Text); }
            else if (t.Kind == 'D') { pos++; v = double.Parse(t.Text, CultureInfo.InvariantCulture); }
            else if (t.Kind == 'S') { pos++; v = t.Text; }
            else if (t.Kind == 'N' || (t.Kind == 'I' && !Keywords.Contains(t.Text.ToUpperInvariant()))) v = Resolve(Path());
            else throw Syntax();
            while (Is(".") && Peek(1)?.Kind == 'I') v = Property(v);
            return v;
        }

        // The names of a member, hierarchy or set reference: [a].[b].[c] (also a:b:c).
        List<string> Path()
        {
            var parts = new List<string> { Next().Text };
            while ((Is(".") || Is(":")) && (Peek(1)?.Kind == 'N' || (Peek(1)?.Kind == 'I' && !IsProperty(Peek(1).Text))))
            {
                pos++;
                parts.Add(Next().Text);
            }
            return parts;
        }

        static readonly string[] Properties = { "MEMBERS", "CHILDREN", "PARENT", "FIRSTCHILD", "LASTCHILD", "ALLMEMBERS" };
        static bool IsProperty(string s) => Properties.Contains(s.ToUpperInvariant());

        object Resolve(List<string> parts)
        {
            var calc = calcs.FirstOrDefault(c => Model.Same(c.Name, parts.Last()) && Model.Same(c.Dimension.Name, parts[0]));
            if (calc != null) return calc;
            var dim = model.Dimension(parts[0]) ?? throw NotFound("[" + string.Join("].[", parts) + "]");
            if (parts.Count == 1 || (parts.Count == 2 && Model.Same(parts[1], dim.Name))) return dim;
            var e = dim.Element(parts.Last());
            if (e != null) return e;
            var subset = parts.Count == 3 ? FindSubset(dim, parts[2]) : null;
            if (subset != null) return SubsetSet(dim, subset);
            throw NotFound("[" + dim.Name + "].[" + dim.Name + "].[" + parts.Last() + "]");
        }

        object Property(object v)
        {
            pos++;
            var p = Next().Text.ToUpperInvariant();
            if (p == "MEMBERS" || p == "ALLMEMBERS") return One(ToDim(v), ToDim(v).HierarchyOrder());
            var m = ToMember(v);
            switch (p)
            {
                case "CHILDREN": return One(m.Dimension, m.Children);
                case "PARENT": return m.ParentElements.FirstOrDefault() ?? throw new MdxException("Member has no parent: " + m.UniqueName);
                case "FIRSTCHILD": return m.Children.FirstOrDefault() ?? throw new MdxException("Member has no children: " + m.UniqueName);
                case "LASTCHILD": return m.Children.LastOrDefault() ?? throw new MdxException("Member has no children: " + m.UniqueName);
            }
            throw new MdxException("Unknown function: " + p);
        }

        object Function(string name)
        {
            Expect("(");
            var args = new List<object>();
            if (!Is(")"))
                do
                {
                    args.Add(Is("RECURSIVE") || Is("SELF") || Is("AFTER") || Is("BEFORE") || Is("SELF_AND_AFTER") || Is("SELF_AND_BEFORE") || Is("SELF_BEFORE_AFTER") || Is("LEAVES") || Is("ALL") ? Next().Text.ToUpperInvariant() : Expr());
                } while (Accept(","));
            Expect(")");
            switch (name.ToUpperInvariant())
            {
                case "TM1SUBSETALL":
                    return args[0] is Set s ? s : One(ToDim(args[0]), ToDim(args[0]).Elements);
                case "TM1SUBSETTOSET":
                    {
                        var dim = ToDim(args[0]);
                        return SubsetSet(dim, FindSubset(dim, (string)args[1]) ?? throw NotFound("[" + dim.Name + "].[" + dim.Name + "].[" + args[1] + "]"));
                    }
                case "DESCENDANTS":
                    {
                        var set = ToSet(args[0]);
                        int? depth = args.Count > 1 && args[1] is double d ? (int)d : (int?)null;
                        var flag = args.Count > 2 ? (string)args[2] : depth == null ? "SELF_AND_AFTER" : "SELF";
                        var result = new List<Element>();
                        foreach (var t in set) Descend(t[0], 0, depth ?? 0, flag, result);
                        return One(set.Dims[0], result);
                    }
                case "TM1FILTERBYLEVEL":
                    {
                        var set = ToSet(args[0]);
                        var levels = args.Skip(1).Select(a => (int)ToNumber(a)).ToList();
                        return new Set(set.Dims, set.Where(t => levels.Contains(t[0].Level)));
                    }
                case "EXCEPT": return Except(ToSet(args[0]), ToSet(args[1]));
                case "UNION": return Union(ToSet(args[0]), ToSet(args[1]));
                case "INTERSECT": { var b = ToSet(args[1]); var a = ToSet(args[0]); return new Set(a.Dims, a.Where(t => b.Any(u => u.SequenceEqual(t)))); }
                case "CROSSJOIN": return args.Select(ToSet).Aggregate(CrossJoin);
                case "HIERARCHIZE":
                    {
                        var set = ToSet(args[0]);
                        var orders = set.Dims.Select(d => d.HierarchyOrder()).ToList();
                        return new Set(set.Dims, set.OrderBy(t => t, Comparer<Element[]>.Create((a, b) =>
                        {
                            for (int i = 0; i < a.Length; i++)
                            {
                                int c = orders[i].IndexOf(a[i]).CompareTo(orders[i].IndexOf(b[i]));
                                if (c != 0) return c;
                            }
                            return 0;
                        })));
                    }
                case "HEAD": { var set = ToSet(args[0]); return new Set(set.Dims, set.Take(args.Count > 1 ? (int)ToNumber(args[1]) : 1)); }
                case "TAIL": { var set = ToSet(args[0]); int n = args.Count > 1 ? (int)ToNumber(args[1]) : 1; return new Set(set.Dims, set.Skip(Math.Max(0, set.Count - n))); }
                case "DRILLDOWNMEMBER":
                case "TM1DRILLDOWNMEMBER":
                    {
                        var set = ToSet(args[0]);
                        var targets = args[1] as string == "ALL" ? null : ToSet(args[1]).Select(t => t[0]).ToList();
                        bool recursive = args.Count > 2 && (string)args[2] == "RECURSIVE";
                        var result = new List<Element>();
                        void Drill(Element e)
                        {
                            result.Add(e);
                            if (targets == null || targets.Contains(e))
                                foreach (var c in e.Children) { if (recursive) Drill(c); else result.Add(c); }
                        }
                        foreach (var t in set) Drill(t[0]);
                        return One(set.Dims[0], result);
                    }
            }
            throw new MdxException("Unknown function: " + name);
        }

        static void Descend(Element e, int at, int depth, string flag, List<Element> result)
        {
            bool take = flag == "SELF" ? at == depth : flag == "AFTER" ? at > depth : flag == "BEFORE" ? at < depth
                : flag == "SELF_AND_AFTER" ? at >= depth : flag == "SELF_AND_BEFORE" ? at <= depth : flag == "LEAVES" ? e.Children.Count == 0 : true;
            if (take) result.Add(e);
            foreach (var c in e.Children) Descend(c, at + 1, depth, flag, result);
        }

        Subset FindSubset(Dimension dim, string name) => privates(dim).FirstOrDefault(s => Model.Same(s.Name, name)) ?? dim.Subset(name);

        // A subset's set: its element list, or its expression evaluated now.
        public Set SubsetSet(Dimension dim, Subset subset) =>
            subset.Elements != null ? One(dim, subset.Elements.Select(n => dim.Element(n))) : new Mdx(model, privates, subset.Expression).ParseSet();

        static Set One(Dimension dim, IEnumerable<Element> elements) => new Set(new List<Dimension> { dim }, elements.Select(e => new[] { e }));

        static Set Union(Set a, Set b)
        {
            var result = new Set(a.Dims, a);
            result.AddRange(b.Where(t => !result.Any(u => u.SequenceEqual(t))));
            return result;
        }

        static Set Except(Set a, Set b) => new Set(a.Dims, a.Where(t => !b.Any(u => u.SequenceEqual(t))));

        static Set CrossJoin(Set a, Set b) => new Set(a.Dims.Concat(b.Dims).ToList(), a.SelectMany(x => b.Select(y => x.Concat(y).ToArray())));

        static Set ToSet(object v)
        {
            switch (v)
            {
                case Set s: return s;
                case Element e: return One(e.Dimension, new[] { e });
                case Element[] t: return new Set(t.Select(e => e.Dimension).ToList(), new[] { t });
                case Dimension d: return One(d, new[] { d.Default });
            }
            throw new MdxException("A set was expected");
        }

        static Element ToMember(object v) =>
            v is Element e ? e : v is Set s && s.Count == 1 && s[0].Length == 1 ? s[0][0] : v is Dimension d ? d.Default : throw new MdxException("A member was expected");

        static Dimension ToDim(object v) => v is Dimension d ? d : v is Element e ? e.Dimension : throw new MdxException("A hierarchy was expected");

        static double ToNumber(object v) => v is double d ? d : throw new MdxException("A number was expected");

        // ---- numeric expressions of calculated members ----

        object Number(Cube cube, Element[] context)
        {
            numberCube = cube; numberContext = context;
            var v = Sum();
            End();
            return v;
        }

        double Sum()
        {
            var v = Product();
            while (true)
            {
                if (Accept("+")) v += Product();
                else if (Accept("-")) v -= Product();
                else return v;
            }
        }

        double Product()
        {
            var v = Factor();
            while (true)
            {
                if (Accept("*")) v *= Factor();
                else if (Accept("/")) { var d = Factor(); v = d == 0 ? 0 : v / d; }
                else return v;
            }
        }

        double Factor()
        {
            if (Accept("-")) return -Factor();
            if (Peek()?.Kind == 'D') return double.Parse(Next().Text, CultureInfo.InvariantCulture);
            if (Is("(") && !IsTuple())
            {
                pos++;
                var v = Sum();
                Expect(")");
                return v;
            }
            var target = Term();
            var tuple = (Element[])numberContext.Clone();
            foreach (var m in target is Element[] t ? t : new[] { ToMember(target) })
                tuple[numberCube.Dims.IndexOf(m.Dimension)] = m;
            return Cells.ToDouble(Cells.Value(numberCube, tuple));
        }

        // Whether the parenthesis at the current position opens a tuple (a comma at its top level).
        bool IsTuple()
        {
            int depth = 0;
            for (int i = pos; i < tokens.Count; i++)
            {
                var t = tokens[i];
                if (t.Kind != 'P') continue;
                if (t.Text == "(" || t.Text == "{") depth++;
                else if (t.Text == ")" || t.Text == "}") { if (--depth == 0) return false; }
                else if (t.Text == "," && depth == 1) return true;
            }
            return false;
        }
    }
}
