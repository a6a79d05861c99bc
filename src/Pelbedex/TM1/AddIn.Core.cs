/*
 * The state that the core commands read, kept by the start's selection-change handler (the
 * selected cell's formula before an edit, its parsed cube-cell request), the licence, the other
 * names of the settings, and the browser windows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Office.Interop.Excel;
using Pelbedex.TM1.DB;

namespace Pelbedex.TM1
{
    public partial class AddIn
    {
        /// <summary>Filled at AutoOpen by Addin.LicenseProvider.LoadLicense; invalid until then.</summary>
        public static License License = new License();

        public static License AddinInfo => License;

        public static License bgr => License;

        /// <summary>The selected cell's formula as it was before an edit (the write-back puts it back).</summary>
        private static string formula = "";

        /// <summary>The formula that the cell editor shows.</summary>
        public static string CellQueryData;

        /// <summary>The selected cell's cube-cell request (spreading dialog, rule trace).</summary>
        public static DBFormula activeFormula;

        public static CellStatus activeCell = new CellStatus();

        /// <summary>Evaluated formula arguments, kept during one write-back pass.</summary>
        public static Dictionary<string, List<string>> DBParametersCached = new Dictionary<string, List<string>>();

        private static readonly NotificationCentral notificationCentral = new NotificationCentral();

        private static readonly Localization.ResourceText texts = new Localization.ResourceText("Pelbedex.TM1.AddIn");

        /// <summary>Texts of the resource Pelbedex.TM1.AddIn, which is not in this repository: null.</summary>
        public static string VirtualExpressionPrefix => Text(nameof(VirtualExpressionPrefix));

        public static string VirtualConsolidationPrefix => Text(nameof(VirtualConsolidationPrefix));

        /// <summary>The folder of the add-in, where its licence file is kept.</summary>
        public static string bgs => Path.GetDirectoryName(typeof(AddIn).Assembly.Location);

        public static Settings General() => Settings;

        public static Settings config() => Settings;

        public static Settings NAMESPACE_OBJ => Settings;

        public static NotificationCentral NotificationCentral() => notificationCentral;

        public static DBFormula GetDBFormulaFromExcelFormula(Range cell)
        {
            return GetDBFormulaFromExcelFormula(cell.Worksheet.Application, Convert.ToString(cell.Formula), cell.Value2);
        }

        private static string Text(string name) => texts.Read(name);

        /// <summary>Keeps the selected cell's formula and, for a cube-cell formula, its request.</summary>
        private static void KeepSelectedFormula(Range target)
        {
            DBParametersCached.Clear();
            formula = Convert.ToString(((Range)target.Cells[1, 1]).Formula);
            CellQueryData = formula;
            activeFormula = formula.StartsWith("=" + Pelbedex.TM1.Formula.DBR, StringComparison.OrdinalIgnoreCase) ? GetDBFormulaFromExcelFormula(target.Worksheet.Application, formula, ((Range)target.Cells[1, 1]).Value2) : null;
        }
    }

    /// <summary>The status of the selected cube cell ("cellisupdateable" for a cell that takes input).</summary>
    public class CellStatus
    {
        public string Status { get; set; }
    }
}
