// Stand-in for Excel's object model (Microsoft.Office.Interop.Excel), written from the add-in's calls: cell formats and conditional formats.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    // Colours are Excel RGB numbers kept as double. The model keeps no colour palette: a colour set through Color reads back
    // ColorIndex 0, and ColorIndex none (fill) or automatic (font) puts back the default colour.
    public class Interior
    {
        readonly Func<string, object> read;
        readonly Action<string, object> write;
        internal Interior(Func<string, object> read, Action<string, object> write) { this.read = read; this.write = write; }

        public dynamic Color
        {
            get => read("Interior.Color");
            set { write("Interior.Color", Convert.ToDouble((object)value)); write("Interior.ColorIndex", 0); }
        }

        public dynamic ColorIndex
        {
            get => read("Interior.ColorIndex");
            set
            {
                int index = Convert.ToInt32((object)value);
                bool none = index == (int)XlColorIndex.xlColorIndexNone;
                write("Interior.ColorIndex", none ? null : (object)index);
                if (none) write("Interior.Color", null);
            }
        }
    }

    public class Font
    {
        readonly Func<string, object> read;
        readonly Action<string, object> write;
        internal Font(Func<string, object> read, Action<string, object> write) { this.read = read; this.write = write; }

        public dynamic Color
        {
            get => read("Font.Color");
            set { write("Font.Color", Convert.ToDouble((object)value)); write("Font.ColorIndex", 0); }
        }

        public dynamic ColorIndex
        {
            get => read("Font.ColorIndex");
            set
            {
                int index = Convert.ToInt32((object)value);
                bool automatic = index == (int)XlColorIndex.xlColorIndexAutomatic;
                write("Font.ColorIndex", automatic ? null : (object)index);
                if (automatic) write("Font.Color", null);
            }
        }

        public dynamic Bold { get => read("Font.Bold"); set => write("Font.Bold", Convert.ToBoolean((object)value)); }
        public dynamic Italic { get => read("Font.Italic"); set => write("Font.Italic", Convert.ToBoolean((object)value)); }
        public dynamic Size { get => read("Font.Size"); set => write("Font.Size", Convert.ToDouble((object)value)); }
        public dynamic Name { get => read("Font.Name"); set => write("Font.Name", Convert.ToString((object)value)); }
    }

    public class Borders
    {
        readonly Range range;
        internal Borders(Range range) { this.range = range; }
        public Border this[XlBordersIndex Index] => new Border(range, Index);

        // All edges and inside lines.
        public dynamic LineStyle { set { foreach (XlBordersIndex i in Enum.GetValues(typeof(XlBordersIndex))) this[i].LineStyle = (object)value; } }
        public dynamic Weight { set { foreach (XlBordersIndex i in Enum.GetValues(typeof(XlBordersIndex))) this[i].Weight = (object)value; } }
    }

    public class Border
    {
        readonly Range range;
        readonly XlBordersIndex index;
        internal Border(Range range, XlBordersIndex index) { this.range = range; this.index = index; }
        public dynamic LineStyle { set => range.SetEdge(index, "LineStyle", Convert.ToInt32((object)value)); }
        public dynamic Weight { set => range.SetEdge(index, "Weight", Convert.ToInt32((object)value)); }
        public dynamic Color { set => range.SetEdge(index, "Color", Convert.ToDouble((object)value)); }
    }

    // The sheet's conditional formats whose AppliesTo meets the range, in priority order.
    public class FormatConditions
    {
        readonly Range range;
        internal FormatConditions(Range range) { this.range = range; }
        List<FormatCondition> List => range.Sheet.Conditions.Where(f => f.AppliesTo.Areas.Any(a => range.Areas.Any(b => a.Overlaps(b)))).ToList();

        public int Count => List.Count;
        public dynamic Item(object Index) => List[Convert.ToInt32(Index) - 1];
        public void Delete() => range.Sheet.Conditions.RemoveAll(List.Contains);

        // A new format applying to the range, last in priority.
        public dynamic Add(XlFormatConditionType Type, object Operator = null, object Formula1 = null, object Formula2 = null, object String = null, object TextOperator = null, object DateOperator = null, object ScopeType = null)
        {
            var condition = new FormatCondition(range.Sheet, range.Clone());
            range.Sheet.Conditions.Add(condition);
            return condition;
        }
    }

    public class FormatCondition
    {
        readonly Worksheet sheet;
        readonly Dictionary<string, object> format = new Dictionary<string, object>();
        internal FormatCondition(Worksheet sheet, Range appliesTo) { this.sheet = sheet; AppliesTo = appliesTo; }

        object Read(string key) => format.TryGetValue(key, out var v) ? v : null;
        void Write(string key, object value) { if (value == null) format.Remove(key); else format[key] = value; }

        public Font Font => new Font(Read, Write);
        public Interior Interior => new Interior(Read, Write);
        public Range AppliesTo { get; private set; }
        public int Priority => sheet.Conditions.IndexOf(this) + 1;
        public void ModifyAppliesToRange(Range Range) => AppliesTo = Range.Clone();
    }
}
