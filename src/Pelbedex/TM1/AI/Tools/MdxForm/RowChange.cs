/*
 * Plain data holder for one row change: whether it was an insertion, the row number, label and
 * Subnm column positions, and their values.
 */
using Microsoft.Office.Interop.Excel;
using Range = Microsoft.Office.Interop.Excel.Range;
namespace Pelbedex.TM1.AI.Tools.MdxForm
{
    public sealed class RowChange
    {
        public bool Inserted { get; set; }
        public int Row { get; set; }
        public int LabelColumn { get; set; }
        public int SubnmColumn { get; set; }
        public object LabelValue { get; set; }
        public string SubnmFormula { get; set; }
    }
}
