/*
 * One column definition of an active form, read from its header cell: the set of the dimension's
 * members that stand on the columns (subset, elements or MDX) and how they are shown.
 */
using System.Collections.Generic;

namespace Pelbedex.TM1.ActiveFormV2
{
    public class TM1RptColumn
    {
        public ExcelCell Cell { get; set; }
        public string Dimension { get; set; }
        public string Hierarchy { get; set; }
        public string Subset { get; set; }
        public List<string> SubElements { get; set; }
        public string MDX { get; set; }
        public string Alias { get; set; }
        public bool Drill { get; set; }
        public bool ExpandAbove { get; set; }
    }
}
