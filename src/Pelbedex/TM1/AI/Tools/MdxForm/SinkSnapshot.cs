/*
 * Property bag recording a form by names and addresses: its workbook, sheet, MDX sheet, id, active
 * and form cells, form formula, a string-keyed formula map and a RowChange list, the two
 * collections starting empty and settable only inside the class.
 */
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace Pelbedex.TM1.AI.Tools.MdxForm
{
    public sealed class SinkSnapshot
    {
        public string WorkbookName { get; set; }
        public string SheetName { get; set; }
        public string MdxSheetName { get; set; }
        public string Id { get; set; }
        public string ActiveCell { get; set; }
        public string FormCell { get; set; }
        public string FormFormula { get; set; }
        public Dictionary<string, string> Formulas { get; private set; } = new Dictionary<string, string>();
        public List<RowChange> RowChanges { get; private set; } = new List<RowChange>();
    }
}
