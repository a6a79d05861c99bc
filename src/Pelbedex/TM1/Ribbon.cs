using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using ExcelDna.Integration.CustomUI;

namespace Pelbedex.TM1
{
    /// <summary>
    /// The add-in's ribbon: its XML (Ribbon.xml) has a button per command, each calling OnAction with
    /// the button's id.
    /// </summary>
    [ComVisible(true)]
    public class Ribbon : ExcelRibbon
    {
        private static readonly Dictionary<string, Action> commands = new Dictionary<string, Action>
        {
            { "ArcAssistant", AI.Assistant.ShowChatPane },
            { "DataSpreadUI", AddIn.DataSpreadUI },
            { "TraceRules", AddIn.TraceRules },
            { "CellAudit", AddIn.CellAudit },
            { "PasteFromClipboard", Addin.ClipboardFormulaPaster.PasteFromClipboard },
            { "BestPracticeReview", () => UI.BestPracticeReviewerDialog.Open(AI.Tools.Excel.ExcelToolExecutor.GetExcelApplication().ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet, out _) },
            { "MigrateButtons", () => System.Windows.MessageBox.Show(App.ButtonMigration.WorkbookButtonMigrator.ProcessActiveWorkbook(AI.Tools.Excel.ExcelToolExecutor.GetExcelApplication(), out _)) },
        };

        public override string GetCustomUI(string RibbonID)
        {
            using (StreamReader reader = new StreamReader(typeof(Ribbon).Assembly.GetManifestResourceStream("Pelbedex.TM1.Ribbon.xml")))
            {
                return reader.ReadToEnd();
            }
        }

        public void OnAction(IRibbonControl control)
        {
            try
            {
                commands[control.Id]();
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, "Command {0} failed", control.Id);
            }
        }
    }
}
