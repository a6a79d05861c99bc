/*
 * Starts and stops the Excel add-in. AutoOpen loads Settings from the assembly's folder, creates
 * and logs in one Instance per configured server, hooks Excel application events and registers the
 * assistant tool executors. AutoClose later detaches those same handlers. Most steps run through
 * Start, which logs an exception under the step's name instead of throwing, so the later steps
 * still run. The static Settings, _selectedCell and application fields are shared by every
 * handler, and application is assigned in AutoOpen before AutoClose relies on it.
 */
using System;
using System.IO;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Pelbedex.TM1.API;

namespace Pelbedex.TM1
{
    public partial class AddIn : IExcelAddIn
    {
        /// <summary>
        /// Assigned in AutoOpen and read by the accessors below and by the MCP tool delegate, so it
        /// is null until AutoOpen has run.
        /// </summary>
        public static Settings Settings;

        /// <summary>The selection, kept on every selection change for the commands.</summary>
        public static Range _selectedCell;

        /// <summary>
        /// Excel's application object, set in AutoOpen and reused by AutoClose to detach the same
        /// handlers it attached.
        /// </summary>
        private static Application application;

        /// <summary>
        /// AddinOptions, TM1(), Config() and GetActiveConnection() all return this same Settings
        /// object, so a change seen through one is seen through all.
        /// </summary>
        public static Settings AddinOptions => Settings;

        public static Settings TM1() => Settings;

        public static Settings Config() => Settings;

        /// <summary>The connection whose UrlInUse is the Arc server.</summary>
        public static Settings GetActiveConnection() => Settings;

        public static SettingsManager SettingsManager { get; } = new SettingsManager();

        /// <summary>
        /// Called by Excel-DNA when the add-in loads: settings, logging, the TM1 servers, then Excel's events. A part
        /// that fails to start is logged and the rest goes on.
        /// </summary>
        public void AutoOpen()
        {
            // Runs outside Start, so a failed load escapes AutoOpen and none of the later steps
            // run.
            Settings = Settings.Load(Path.GetDirectoryName(typeof(AddIn).Assembly.Location));
            Start("logging", Addin.LoggingSetup.InitializeLogging);
            Start("licence", () => License = Addin.LicenseProvider.LoadLicense());
            foreach (InstanceSettings server in Settings.Instances)
            {
                Instance instance = new Instance(server.Name, server.BaseUrl, server.User, server.Password);
                // The instance is stored before its login is attempted, so a server whose login
                // fails still appears in Instances.Current.
                Instances.Current[server.Name] = instance;
                // Result blocks AutoOpen until each login finishes, one server after another; a
                // failed login surfaces as an exception that Start logs, and the loop moves on to
                // the next server.
                Start("TM1 server " + server.Name, () => Info("TM1 server {0} logged in: {1}", server.Name, instance.LoginAsync().Result));
            }
            application = (Application)ExcelDnaUtil.Application;
            // Attached outside Start, so the selection is tracked even if a later step fails.
            application.SheetSelectionChange += OnSheetSelectionChange;
            // If one subscription throws, the ones before it stay attached and the rest of this
            // block is skipped.
            Start("workbook events", () =>
            {
                application.WorkbookOpen += Addin.WorkbookEvents.HandleWorkbookOpen;
                application.WorkbookDeactivate += Addin.WorkbookEvents.LogWorkbookEvent;
                application.WorkbookBeforeClose += Addin.WorkbookEvents.HandleWorkbookChange;
                application.WorkbookBeforeSave += Addin.WorkbookEvents.ApplyWorkbookFlag;
                application.WorkbookAfterSave += Addin.WorkbookEvents.SyncActiveWorkbook;
                application.SheetActivate += Addin.WorkbookEvents.OnSheetActivate;
                application.SheetCalculate += Addin.WorkbookEvents.OnSheetCalculate;
            });
            Start("Pulse reporting", () =>
            {
                // The report is sent before the handlers are attached, so if it throws, neither
                // Pulse handler is attached.
                Addin.PulseReporter.SendReport(Settings);
                application.WorkbookActivate += Addin.PulseReporter.ReportWorkbook;
                application.SheetActivate += Addin.PulseReporter.ReportWorksheet;
            });
            application.SheetChange += OnSheetChange;
            Start("report refresh and drill", () =>
            {
                // SheetCalculate now has two handlers, WorkbookEvents.OnSheetCalculate and
                // RefreshReports, just as SheetActivate has two.
                application.SheetCalculate += RefreshReports;
                application.SheetBeforeDoubleClick += DrillReport;
            });
            Start("TM1 REST tools", () => AI.Assistant.Tools.Register(new AI.Tools.Arc.ArcToolExecutor()));
            Start("Excel tools", () => AI.Assistant.Tools.Register(new AI.Tools.Excel.ExcelToolExecutor()));
            // The URL delegate reads Settings.UrlInUse at each call instead of capturing its value
            // at startup.
            Start("MCP tools", () => AI.Assistant.Tools.Register(new AI.Tools.Mcp.McpToolExecutor(() => Settings.UrlInUse, () => null)));
            // The window that hosts the Server Explorer page (IApp) belongs to the host application and is not part of the add-in: the explorer tools find none and say so.
            Start("TM1 explorer tools", () => AI.Assistant.Tools.Register(new AI.Tools.Explorer.ExplorerToolExecutor(new AI.Tools.Explorer.ServerExplorerPage(() => null))));
            Start("Slice tools", () => AI.Assistant.Tools.Register(new AI.Tools.Slice.SliceToolExecutor()));
            Start("MDX form tools", () => AI.Assistant.Tools.Register(new AI.Tools.MdxForm.MdxFormToolExecutor()));
            Info("Add-in started");
        }

        public void AutoClose()
        {
            application.SheetSelectionChange -= OnSheetSelectionChange;
            application.WorkbookOpen -= Addin.WorkbookEvents.HandleWorkbookOpen;
            application.WorkbookDeactivate -= Addin.WorkbookEvents.LogWorkbookEvent;
            application.WorkbookBeforeClose -= Addin.WorkbookEvents.HandleWorkbookChange;
            application.WorkbookBeforeSave -= Addin.WorkbookEvents.ApplyWorkbookFlag;
            application.WorkbookAfterSave -= Addin.WorkbookEvents.SyncActiveWorkbook;
            application.SheetActivate -= Addin.WorkbookEvents.OnSheetActivate;
            application.SheetCalculate -= Addin.WorkbookEvents.OnSheetCalculate;
            application.WorkbookActivate -= Addin.PulseReporter.ReportWorkbook;
            application.SheetActivate -= Addin.PulseReporter.ReportWorksheet;
            // Pending items are sent after the Pulse handlers are detached; a failure is only
            // logged, so closing continues.
            Start("Pulse sending", Addin.LogForwarder.SendPending);
            application.SheetChange -= OnSheetChange;
            application.SheetCalculate -= RefreshReports;
            application.SheetBeforeDoubleClick -= DrillReport;
            Info("Add-in closed");
        }

        /// <summary>
        /// Catches every exception from start and logs it with the part name; the caller gets no
        /// signal that the step failed.
        /// </summary>
        private static void Start(string part, System.Action start)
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
            // The selection is stored before KeepSelectedFormula runs, so _selectedCell stays
            // current even if that call throws.
            Start("selection", () => KeepSelectedFormula(target));
        }

        private static void OnSheetChange(object sheet, Range target)
        {
            // Not wrapped in Start, so an exception here propagates into Excel's event call.
            WorksheetChange_Internal(target);
        }

        private static void RefreshReports(object sheet)
        {
            App.ButtonMigration.ActiveFormRenderer.RefreshSheet((Worksheet)sheet);
        }

        private static void DrillReport(object sheet, Range target, ref bool cancel)
        {
            // Setting cancel to true stops Excel's default double-click action, such as entering
            // cell edit, whenever a report drill took place.
            cancel = App.ButtonMigration.ActiveFormRenderer.TryDrillAtCell((Worksheet)sheet, target.Row, target.Column);
        }
    }
}
