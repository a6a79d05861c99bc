using System;
using System.Collections.Concurrent;
using System.Linq;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Pelbedex.TM1.ActiveFormV2;
using Pelbedex.TM1.API;
using Pelbedex.TM1.DB;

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

        private static DBFormula selectedDBFormula;
        private static string selectedDrillthroughLink;

        public static Settings WebServer() => Settings;

        public static NotificationCentral Browser() => notificationCentral;

        /// <summary>The cube-cell formula of the selected cell; null when it is not one.</summary>
        public static DBFormula GetDBFormula()
        {
            string text = selectionContext == null ? null : Convert.ToString(selectionContext.Formula);
            selectedDBFormula = text != null && text.StartsWith("=" + Formula.DBR, StringComparison.OrdinalIgnoreCase) ? GetDBFormulaFromExcelFormula(selectionContext) : null;
            return selectedDBFormula;
        }

        /// <summary>Asks the server whether the cell of the last GetDBFormula has drill-throughs and keeps its link.</summary>
        public static bool DrillThroughAvailable()
        {
            selectedDrillthroughLink = null;
            if (selectedDBFormula == null) return false;
            string tuple = string.Join(",", selectedDBFormula.Tuple.Select(m => "[" + m.Dimension + "].[" + m.Hierarchy + "].[" + m.Element + "]"));
            MDXResult result = Instances.Current[selectedDBFormula.Instance].GetCellProperties("SELECT {(" + tuple + ")} ON 0 FROM [" + selectedDBFormula.Cube + "]").Result;
            Cell cell = result.Cells?.FirstOrDefault();
            if (cell == null || !cell.HasDrillthrough) return false;
            selectedDrillthroughLink = cell.DrillthroughScriptsLink;
            return true;
        }

        public static DrillthroughScript[] GetDrillThroughScripts()
        {
            return selectedDrillthroughLink == null ? null : Instances.Current[selectedDBFormula.Instance].ExecuteMDXDrillThrough(selectedDrillthroughLink).Result;
        }
    }
}
