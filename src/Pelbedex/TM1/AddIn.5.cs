using System;
using System.IO;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Pelbedex.TM1.API;

namespace Pelbedex.TM1
{
    public partial class AddIn : IExcelAddIn
    {
        public static Settings Settings;

        /// <summary>The selection, kept on every selection change for the commands.</summary>
        public static Range _selectedCell;

        private static Application application;

        public static Settings B() => Settings;

        /// <summary>
        /// Called by Excel-DNA when the add-in loads: settings, logging, the TM1 servers, then Excel's events. A part
        /// that fails to start is logged and the rest goes on.
        /// </summary>
        public void AutoOpen()
        {
            Settings = Settings.Load(Path.GetDirectoryName(typeof(AddIn).Assembly.Location));
            Start("logging", Addin.LoggingSetup.InitializeLogging);
            Start("licence", () => License = Addin.LicenseProvider.LoadLicense());
            foreach (InstanceSettings server in Settings.Instances)
            {
                Instance instance = new Instance(server.Name, server.BaseUrl, server.User, server.Password);
                Instances.Current[server.Name] = instance;
                Start("TM1 server " + server.Name, () => Info("TM1 server {0} logged in: {1}", server.Name, instance.LoginAsync().Result));
            }
            application = (Application)ExcelDnaUtil.Application;
            application.SheetSelectionChange += OnSheetSelectionChange;
            application.SheetChange += OnSheetChange;
            Info("Add-in started");
        }

        public void AutoClose()
        {
            application.SheetSelectionChange -= OnSheetSelectionChange;
            application.SheetChange -= OnSheetChange;
            Info("Add-in closed");
        }

        private static void Start(string part, Action start)
        {
            try
            {
                start();
            }
            catch (Exception ex)
            {
                Error(ex, "{0} failed to start", part);
            }
        }

        private static void OnSheetSelectionChange(object sheet, Range target)
        {
            _selectedCell = target;
            Start("selection", () => KeepSelectedFormula(target));
        }

        private static void OnSheetChange(object sheet, Range target)
        {
            WorksheetChange_Internal(target);
        }
    }
}
