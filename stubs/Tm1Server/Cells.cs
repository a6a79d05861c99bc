// Stands in for a TM1 server's cell engine (consolidation, writes, spreading) for the add-in's tests and host example.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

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

        // Writes a leaf or string cell; a consolidated cell takes a proportional spread.
        public static void Write(Cube cube, Element[] tuple, object value)
        {
            if (IsString(tuple)) cube.Store[Cube.Key(tuple)] = value?.ToString() ?? "";
            else if (IsConsolidated(tuple)) Spread(cube, tuple, ToDouble(value), "P");
            else cube.Store[Cube.Key(tuple)] = ToDouble(value);
        }

        // Spreads a value over the leaves under a cell: P proportional to their values (equal when they add up to 0), S equal.
        public static void Spread(Cube cube, Element[] tuple, double value, string method)
        {
            if (IsString(tuple)) throw new MdxException("Cannot spread to a string cell");
            var leaves = Leaves(cube, tuple);
            double total = ToDouble(Value(cube, tuple));
            double weights = leaves.Sum(l => l.Item2);
            foreach (var (leaf, weight) in leaves)
            {
                double v = method == "P" && total != 0 ? ToDouble(Value(cube, leaf)) * value / total : value / weights;
                cube.Store[Cube.Key(leaf)] = v;
            }
        }

        // The leaf cells under a cell with their weights.
        static List<(Element[], double)> Leaves(Cube cube, Element[] tuple)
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
