/*
 * A cross drill inserted into an active form: the cell it starts at and the sheet rows it takes,
 * which the form leaves out when it maps a row to its tuple.
 */
namespace Pelbedex.TM1.ActiveFormV2
{
    public class CrossDrill
    {
        public ExcelCell CellReference { get; set; }
        public int RowsCount { get; set; }
    }
}
