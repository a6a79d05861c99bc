using System;
using System.Collections.Concurrent;
using System.Linq;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Pelbedex.TM1.ActiveFormV2;

namespace Pelbedex.TM1
{
    public partial class AddIn
    {
        private static Range selectionContext;

        /// <summary>Takes the active cell as the cell the next GetActiveForm looks at.</summary>
        public static void PrepareSelectionContext()
        {
            selectionContext = ((Application)ExcelDnaUtil.Application).ActiveCell;
        }

        /// <summary>The form of the selection's sheet whose rows (anchor row to last data row) hold the selected cell; else the sheet's first form; null when the sheet has none.</summary>
        public static ActiveForm GetActiveForm()
        {
            if (selectionContext == null) return null;
            Worksheet sheet = selectionContext.Worksheet;
            if (!ActiveForm.ActiveForms.TryGetValue(Addin.ActiveFormMdxBuilder.SheetFullPath(sheet), out ConcurrentDictionary<string, ActiveForm> forms)) return null;
            int row = selectionContext.Row;
            return forms.Values.FirstOrDefault(f => f.TM1RptView?.Cell != null && f.TM1RptView.Cell.Row <= row && f.TM1RptDataRange != null && row <= f.TM1RptDataRange.Row + f.TM1RptDataRange.Rows.Count - 1)
                ?? forms.Values.FirstOrDefault();
        }
    }
}
