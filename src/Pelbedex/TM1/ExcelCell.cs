/*
 * A worksheet cell as the add-in remembers it: its sheet, address, row and column.
 */
namespace Pelbedex.TM1
{
    public class ExcelCell
    {
        public string WorksheetName { get; set; }
        public string Address { get; set; }
        public int Row { get; set; }
        public int Column { get; set; }
    }
}
