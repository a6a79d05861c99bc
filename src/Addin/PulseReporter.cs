/*
 * Configures usage-log forwarding from the user's settings and reports which workbook and sheet
 * are active. SendReport builds a session with the add-in version, Excel version, bitness,
 * machine, user and a per-process id. It hands the session to LogForwarder, syncs the log target's
 * enabled state, then reports the workbook that is already open. ReportWorkbook and
 * ReportWorksheet return early when forwarding is off, and they log their own failures at trace
 * level instead of throwing. Resolver is given a login check and an async user lookup against the
 * current instances.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;

using NLog;

using Microsoft.Office.Interop.Excel;
using Pelbedex.TM1;
using Pelbedex.TM1.API;
using Pelbedex.TM1.Pulse.Shipping;

namespace Addin
{
    internal static class PulseReporter
    {
        private static readonly ILogger Logger = LogManager.GetLogger(Localization.Messages.oF());
        /// <summary>
        /// Created once per process and shared by every session SendReport builds; it is separate
        /// from the per-report Guid.
        /// </summary>
        private static readonly string SessionId = Guid.NewGuid().ToString();

        /// <summary>
        /// The delegates supply the login check, the async name lookup, the current UTC time, and a
        /// callback that receives a tag and an exception.
        /// </summary>
        private static readonly AsyncCache Resolver = new AsyncCache(
            IsConnectionLoggedIn,
            ResolveServerFromConnectionAsync,
            () => DateTime.UtcNow,
            LogApplyGateFailure);

        /// <summary>
        /// Filled on the first GetExcelVersion call and never reset, so a fallback value stays for
        /// the life of the process.
        /// </summary>
        private static string _cachedExcelVersion;

        public static void SendReport(Pelbedex.TM1.Settings settings)
        {
            try
            {
                // A null settings object returns early and leaves the forwarder as it was.
                if (settings == null) return;

                LogSession session = new LogSession();
                session.IsEnabled = settings.PulseSendLogs;
                session.IsRunning = settings.PulseLogIncludeMdx;
                session.SourceName = settings.PulseServer;
                session.Client = new SliceLogClient
                {
                    SliceVersion = typeof(Pelbedex.TM1.Settings).Assembly.GetName().Version.ToString(),
                    ExcelVersion = GetExcelVersion(),
                    Bitness = Environment.Is64BitProcess ? Localization.Messages.ob() : Localization.Messages.oB(),
                    ComputerName = Environment.MachineName,
                    WindowsUser = Environment.UserName,
                    SessionId = SessionId,
                    ArcUrl = settings.UrlInUse
                };
                // The forwarder receives ResolveServerName as a delegate that maps connection
                // names through Resolver.
                session.Formatter = ResolveServerName;

                LogForwarder.Configure(session);
                // The enabled state is read back after Configure, so the target follows the state
                // the forwarder settled on rather than the raw setting.
                PulseLogTarget.SetEnabled(LogForwarder.IsEnabled());
                // Runs last, so the first workbook report is sent only after the forwarder is
                // configured.
                TraceCurrentActiveWbOnInit();
            }
            catch (Exception ex)
            {
                // Any failure during configuration is logged as a warning and swallowed, so the
                // caller never sees it.
                Logger.Warn(ex, Localization.Messages.oC());
            }
        }

        private static void TraceCurrentActiveWbOnInit()
        {
            if (!LogForwarder.IsEnabled()) return;
            try
            {
                Application app = ExcelDna.Integration.ExcelDnaUtil.Application as Application;
                Workbook wb = app?.ActiveWorkbook;
                if (wb != null) ReportWorkbook(wb);
            }
            catch (Exception ex)
            {
                Logger.Trace(ex, Localization.Messages.oc());
            }
        }

        public static void ReportWorkbook(Workbook wb)
        {
            if (!LogForwarder.IsEnabled() || wb == null) return;
            try
            {
                string sheetName = null;
                // ActiveSheet need not be a Worksheet, for example a chart sheet. In that case the
                // sheet name stays null and the workbook is still reported.
                if (wb.ActiveSheet is Worksheet ws) sheetName = ws.Name;

                LogForwarder.ReportActiveWorkbook(wb.Name, wb.FullName, sheetName);
            }
            catch (Exception ex)
            {
                Logger.Trace(ex, Localization.Messages.oD());
            }
        }

        public static void ReportWorksheet(object wb)
        {
            if (!LogForwarder.IsEnabled()) return;
            try
            {
                // Takes object so that any sheet object can be passed in directly; anything other
                // than a Worksheet is ignored.
                if (!(wb is Worksheet ws)) return;
                // Parent is cast with as, so a parent that is not a Workbook sends a null name and
                // path but still sends the sheet name.
                Workbook workbook = ws.Parent as Workbook;
                LogForwarder.ReportActiveWorkbook(
                    workbook?.Name,
                    workbook?.FullName,
                    ws.Name);
            }
            catch (Exception ex)
            {
                Logger.Trace(ex, Localization.Messages.od());
            }
        }

        private static string ResolveServerName(string connectionName) =>
            Resolver.Get(connectionName);

        /// <summary>
        /// Only a known connection whose instance is logged in passes; an unknown name returns
        /// false.
        /// </summary>
        private static bool IsConnectionLoggedIn(string connectionName) =>
            Instances.Current.TryGetValue(connectionName, out Instance inst) && inst.IsLoggedIn;

        private static async Task<string> ResolveServerFromConnectionAsync(string connectionName)
        {
            // An unknown connection returns null, and a null user also yields null instead of
            // throwing.
            if (!Instances.Current.TryGetValue(connectionName, out Instance instance)) return null;
            // ConfigureAwait(false) means the continuation is not posted back to the caller's
            // context.
            User user = await instance.ActiveUser().ConfigureAwait(false);
            return user?.Name;
        }

        private static void LogApplyGateFailure(string tag, Exception ex)
        {
            Logger.Debug(ex, Localization.Messages.oE(), tag);
        }

        private static string GetExcelVersion()
        {
            if (_cachedExcelVersion == null)
            {
                try
                {
                    Application app = ExcelDna.Integration.ExcelDnaUtil.Application as Application;
                    // When the Application object is unavailable, the fallback string is cached
                    // the same way as after an exception.
                    _cachedExcelVersion = app == null ? Localization.Messages.Z() : app.Version;
                }
                catch (Exception ex)
                {
                    Logger.Debug(ex, Localization.Messages.oe());
                    _cachedExcelVersion = Localization.Messages.Z();
                }
            }
            return _cachedExcelVersion;
        }
    }
}
