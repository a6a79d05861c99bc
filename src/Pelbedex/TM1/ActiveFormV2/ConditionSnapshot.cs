/*
 * One conditional format rule that overlaps a report's rows: its index and priority, its range and
 * address, and the address it was narrowed to while the rows are rewritten.
 */
using Microsoft.Office.Interop.Excel;

namespace Pelbedex.TM1.ActiveFormV2
{
    public class ConditionSnapshot
    {
        public int StartRel { get; set; }
        public int Priority { get; set; }
        public Range DestinationAddress { get; set; }
        public string RelativeDestinationAddress { get; set; }
        public string RelativeDestinationAddressSubs { get; set; }
    }
}
