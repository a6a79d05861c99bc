/*
 * Describes one header cell of a form: the member shown there, whether it can be drilled, its
 * position and its view identifier. The constructor leaves Expanded, CellRow and CellColumn at
 * their defaults, false and zero, for callers to set later.
 */
using Pelbedex.TM1.API;

namespace Pelbedex.TM1.AF
{
    public class ActiveFormElement
    {
        public bool Drillable { get; set; }

        public string Address { get; set; }

        public int Column { get; set; }

        public API.Member Member { get; set; }

        public int RptRowID { get; set; }

        public string SheetRow { get; set; }

        public bool Expanded { get; set; }

        public string ViewID { get; set; }

        public int CellRow { get; set; }

        public int CellColumn { get; set; }

        public ActiveFormElement(bool drillable, string address, API.Member member, int column, int rowId, string sheetRow, string viewID)
        {
            this.Drillable = drillable;
            this.Address = address;
            this.Member = member;
            this.Column = column;
            this.RptRowID = rowId;
            this.SheetRow = sheetRow;
            this.ViewID = viewID;
        }
    }
}
