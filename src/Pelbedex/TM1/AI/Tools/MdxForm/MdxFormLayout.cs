/*
 * Holds a pivot form's layout as plain settable integers: the MDX and alias rows, the format,
 * hidden and title spans, the formula row and a column.
 */
namespace Pelbedex.TM1.AI.Tools.MdxForm
{
    public sealed class MdxFormLayout
    {
        public int MdxRow { get; set; }
        public int AliasRow { get; set; }
        public int FormatTop { get; set; }
        public int FormatBottom { get; set; }
        public int HiddenTop { get; set; }
        public int HiddenBottom { get; set; }
        public int TitleTop { get; set; }
        public int TitleCount { get; set; }
        public int FormulaRow { get; set; }
        public int Column { get; set; }
    }
}
