// Stands in for a TM1 server's cell engine (consolidation, writes, spreading) for the add-in's tests and host example.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Tm1Server
{
    public static class Cells
    {
        // The value of a cell: stored at a leaf, the weighted sum of the children at a consolidation.
        public static object Value(Cube cube, Element[] tuple)
        {
            var calc = tuple.FirstOrDefault(e => e.Calc != null);
            if (calc != null) return calc.Calc.Evaluate(cube, tuple);
            cube.Store.TryGetValue(Cube.Key(tuple), out var stored);
            if (IsString(tuple)) return stored as string ?? "";
            int i = Array.FindIndex(tuple, e => e.IsConsolidated);
            if (i < 0) return ToDouble(stored);
            double sum = 0;
            var e0 = tuple[i];
            for (int c = 0; c < e0.Children.Count; c++)
            {
                if (e0.Children[c].IsString) continue;
                var child = (Element[])tuple.Clone();
                child[i] = e0.Children[c];
                sum += e0.Weights[c] * ToDouble(Value(cube, child));
            }
            return sum;
        }

        public static bool IsString(Element[] tuple) => tuple[tuple.Length - 1].IsString;

        public static bool IsConsolidated(Element[] tuple) => !IsString(tuple) && tuple.Any(e => e.IsConsolidated || e.Calc != null);

        public static bool IsEmpty(object v) => v == null || (v is string s ? s == "" : ToDouble(v) == 0);

        public static double ToDouble(object v) =>
            v == null ? 0 : v is string s ? (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0) : Convert.ToDouble(v, CultureInfo.InvariantCulture);

        public static string Format(object v) => v is string s ? s : ToDouble(v).ToString("#,0.00", CultureInfo.InvariantCulture);

        // Writes a value: text to a string cell, a number to a leaf, a number to a consolidation
        // as a proportional spread, or a spreading command: code (P proportional, RP proportional to
        // the reference cell, S or LS equal, R repeat, C clear), then + add, ~ subtract or * multiply,
        // then a direction (ignored: one cell), then the number, e.g. P100, S+50, RP100, C.
        public static void Write(Cube cube, Element[] tuple, string value, Cube refCube, Element[] reference)
        {
            if (IsString(tuple)) { cube.Store[Cube.Key(tuple)] = value ?? ""; return; }
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            {
                if (IsConsolidated(tuple)) Spread(cube, tuple, "P", "", number, refCube, reference);
                else cube.Store[Cube.Key(tuple)] = number;
                return;
            }
            var m = Regex.Match(value ?? "", @"^(RP|LS|P|S|R|C)([+~*]?)(?:\(1\)|[LRUD<>^|]*)(-?\d*\.?\d*)$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new HttpError(400, "InvalidValue", "\"" + value + "\" is not a number or a spreading command");
            double.TryParse(m.Groups[3].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
            Spread(cube, tuple, m.Groups[1].Value.ToUpperInvariant(), m.Groups[2].Value, number, refCube, reference ?? tuple);
        }

        static void Spread(Cube cube, Element[] tuple, string code, string op, double v, Cube refCube, Element[] reference)
        {
            var leaves = Leaves(tuple);
            double weights = leaves.Sum(l => l.Item2);
            double total = ToDouble(Value(cube, tuple));
            double target = Apply(op, total, v);
            // The reference leaf of a leaf: the reference cell with its consolidations replaced by the leaf's elements.
            Element[] RefLeaf(Element[] leaf) => reference.Select((r, k) => r.IsConsolidated ? leaf.FirstOrDefault(e => Model.Same(e.Dimension.Name, r.Dimension.Name)) ?? r : r).ToArray();
            double refTotal = code == "RP" ? leaves.Sum(l => l.Item2 * ToDouble(Value(refCube, RefLeaf(l.Item1)))) : 0;
            foreach (var (leaf, weight) in leaves)
            {
                double current = ToDouble(Value(cube, leaf));
                double n =
                    code == "P" ? (total != 0 ? current * target / total : target / weights) :
                    code == "RP" ? (refTotal != 0 ? ToDouble(Value(refCube, RefLeaf(leaf))) * target / refTotal : target / weights) :
                    code == "S" || code == "LS" ? Apply(op, current, op == "*" ? v : v / weights) :
                    code == "R" ? Apply(op, current, v) : 0;
                cube.Store[Cube.Key(leaf)] = n;
            }
        }

        static double Apply(string op, double current, double v) => op == "+" ? current + v : op == "~" ? current - v : op == "*" ? current * v : v;

        // The leaf cells under a cell with their weights.
        static List<(Element[], double)> Leaves(Element[] tuple)
        {
            var result = new List<(Element[], double)> { (new Element[0], 1.0) };
            foreach (var e in tuple)
            {
                var leaves = LeavesOf(e, 1);
                result = result.SelectMany(r => leaves.Select(l => (r.Item1.Concat(new[] { l.Item1 }).ToArray(), r.Item2 * l.Item2))).ToList();
            }
            return result;
        }

        static List<(Element, double)> LeavesOf(Element e, double weight) =>
            !e.IsConsolidated ? new List<(Element, double)> { (e, weight) } :
            e.Children.SelectMany((c, i) => c.IsString ? new List<(Element, double)>() : LeavesOf(c, weight * e.Weights[i])).ToList();

        // A cube's full tuple: the default members, then the slicer, then the given members.
        public static Element[] FullTuple(Cube cube, IEnumerable<Element> where, IEnumerable<Element[]> members)
        {
            var tuple = cube.Dims.Select(d => d.Default).ToArray();
            foreach (var e in (where ?? new Element[0]).Concat(members.SelectMany(m => m)))
            {
                int i = cube.Dims.IndexOf(e.Dimension);
                if (i < 0) throw new MdxException("Dimension " + e.Dimension.Name + " is not in cube " + cube.Name);
                tuple[i] = e;
            }
            return tuple;
        }

        // Every combination of one tuple from each axis, the first axis running fastest.
        public static IEnumerable<Element[][]> Combinations(List<Set> axes)
        {
            IEnumerable<Element[][]> result = new[] { new Element[0][] };
            foreach (var axis in axes)
                result = axis.SelectMany(t => result.Select(r => r.Concat(new[] { t }).ToArray())).ToList();
            return result;
        }
    }
}
