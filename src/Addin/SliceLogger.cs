/*
 * Turns workbook and worksheet activity into PulseReport objects and forwards timing, count,
 * status and error messages about them through LogForwarder. Each Create method returns null when
 * LogForwarder.IsEnabled() is false. Otherwise it goes through the private Create, which fills a
 * SliceLogEntry from the sheet or workbook and passes it on with an event name and a new-event
 * flag. The report is then handed to the Write, Update or Log methods. The Write and Update
 * methods return early on null, so a skipped or failed creation also skips the follow-up calls.
 */
using System;
using Pelbedex.TM1.Pulse.Shipping;
using NLog;

namespace Addin
{
    /// <summary>
    /// Static helper class that logs events to SliceLog.
    /// </summary>
    internal static class SliceLogger
    {
        /// <summary>
        /// The logger instance.
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetLogger(Localization.Messages.Op());

        /// <summary>
        /// Create a log entry for a workbook and return the report.
        /// </summary>
        public static PulseReport CreateWorkbookLog(Microsoft.Office.Interop.Excel.Workbook wb)
        {
            // Every Create method starts with this gate. When it is false the caller gets null,
            // which the later report methods treat as nothing to log.
            if (!LogForwarder.IsEnabled())
            {
                return null;
            }

            // This is a workbook-only event, with no sheet and no label, and true is passed as the
            // new-event flag.
            return Create(Localization.Messages.OI(), wb, null, null, Localization.Messages.Oi(), true);
        }

        /// <summary>
        /// Create a log entry for a worksheet and return the report.
        /// </summary>
        public static PulseReport CreateWorksheetLog(Microsoft.Office.Interop.Excel.Worksheet ws)
        {
            if (!LogForwarder.IsEnabled())
            {
                return null;
            }

            return Create(Localization.Messages.OJ(), null, ws, null, Localization.Messages.Oi(), true);
        }

        /// <summary>
        /// Write a line for the report with the elapsed time.
        /// </summary>
        public static void WriteSliceLine(PulseReport c, long timeMs, bool showMsgBox)
        {
            if (c == null)
            {
                return;
            }

            // WriteSliceMessage sends the same arguments. The text comes from BuildLogMessage for
            // the report's event name.
            LogForwarder.ReportMessage(c, timeMs, BuildLogMessage(c, timeMs), showMsgBox);
        }

        /// <summary>
        /// Flush the log.
        /// </summary>
        public static void FlushLog()
        {
            if (!LogForwarder.IsEnabled())
            {
                return;
            }

            LogForwarder.SendPending();
        }

        /// <summary>
        /// Create a log entry for a worksheet, checking whether a new event is needed.
        /// </summary>
        public static PulseReport CreateWorksheetLogChecked(Microsoft.Office.Interop.Excel.Worksheet ws)
        {
            if (!LogForwarder.IsEnabled())
            {
                return null;
            }

            // This lookup decides the new-event flag below: when it returns true, the report is
            // created with isNewEvent false.
            var isInjected = LogForwarder.IsRunning(Localization.Messages.Oj());
            return Create(Localization.Messages.OK(), null, ws, null, Localization.Messages.Ok(), !isInjected);
        }

        /// <summary>
        /// Create a log entry for a workbook.
        /// </summary>
        public static PulseReport CreateWorkbookLogChecked(Microsoft.Office.Interop.Excel.Workbook wb)
        {
            if (!LogForwarder.IsEnabled())
            {
                return null;
            }

            return Create(Localization.Messages.Oj(), wb, null, null, Localization.Messages.Oi(), true);
        }

        /// <summary>
        /// Create a labelled log entry for a worksheet.
        /// </summary>
        public static PulseReport CreateNamedSheetLog(Microsoft.Office.Interop.Excel.Worksheet ws, string macroName, string montype)
        {
            if (!LogForwarder.IsEnabled())
            {
                return null;
            }

            // This passes false as the new-event flag, unlike CreateNamedSheetLogQuiet, which
            // passes true with a different event name.
            var c = Create(Localization.Messages.OL(), null, ws, macroName, Localization.Messages.Ok(), false);
            if (c != null)
            {
                // ViewName is assigned only after Create has already passed the entry to
                // LogForwarder, and only when a report came back.
                c.Payload.ViewName = montype;
            }

            return c;
        }

        /// <summary>
        /// Update the entry of a report and log it.
        /// </summary>
        public static void UpdateSliceRecord(PulseReport c, string metadatajson, long? timeMs, long? count)
        {
            if (c == null)
            {
                return;
            }

            try
            {
                // build custom log message
                c.Payload.Status = metadatajson;
                // The payload fields are overwritten in place, so each later call replaces Status,
                // FirstIndex and Duration again.
                c.Payload.FirstIndex = timeMs;
                c.Payload.Duration = count;
                // A missing timeMs is shown as 0 in the message. For example, with timeMs null the
                // last value formats as 0 while FirstIndex stays null.
                var message = string.Format(Localization.Messages.Ol(), c.Payload.ViewName, c.Elapsed, (timeMs.HasValue ? timeMs.Value : 0));
                // -1 is passed as the time and false as the message-box flag.
                LogForwarder.ReportMessage(c, -1, message, false);
            }
            catch (Exception ex)
            {
                // Any failure here is only written at Debug level, and the caller never sees it.
                Logger.Debug(ex, Localization.Messages.OM());
            }
        }

        /// <summary>
        /// Create a labelled log entry for a worksheet that always starts a new event.
        /// </summary>
        public static PulseReport CreateNamedSheetLogQuiet(Microsoft.Office.Interop.Excel.Worksheet ws, string macroName, string montype)
        {
            if (!LogForwarder.IsEnabled())
            {
                return null;
            }

            var c = Create(Localization.Messages.Om(), null, ws, macroName, Localization.Messages.Ok(), true);
            if (c != null)
            {
                c.Payload.ViewName = montype;
            }

            return c;
        }

        /// <summary>
        /// Write a message for the report with the elapsed time.
        /// </summary>
        /// <param name="c">The report</param>
        /// <param name="timeMs">Time in milliseconds</param>
        /// <param name="showMsgBox">Show a message box dialog.</param>
        public static void WriteSliceMessage(PulseReport c, long timeMs, bool showMsgBox)
        {
            if (c == null)
            {
                return;
            }

            LogForwarder.ReportMessage(c, timeMs, BuildLogMessage(c, timeMs), showMsgBox);
        }

        /// <summary>
        /// Build the log message for a report.
        /// </summary>
        internal static string BuildLogMessage(PulseReport c, long timeMs)
        {
            // A report without a payload still formats, since the empty entry's null names become
            // empty text in string.Format.
            var logContext = c.Payload ?? new SliceLogEntry();
            // c.Server is compared with each event name in order, and the first match picks the
            // format string; the names are read from Localization.Messages on every call.
            switch (c.Server)
            {
                case var _ when Localization.Messages.OI() == c.Server:
                    return string.Format(Localization.Messages.EJ(), logContext.WorkbookName, timeMs);
                case var _ when Localization.Messages.OJ() == c.Server:
                    return string.Format(Localization.Messages.Et(), logContext.WorksheetName, timeMs);
                case var _ when Localization.Messages.OK() == c.Server:
                    return string.Format(Localization.Messages.ON(), logContext.WorksheetName, timeMs);
                case var _ when Localization.Messages.Om() == c.Server:
                    return string.Format(Localization.Messages.On(), logContext.ViewName, logContext.WorksheetName, timeMs);
                default:
                    // Any other value of Server is printed as it is, together with the time.
                    return string.Format(Localization.Messages.OO(), c.Server, timeMs);
            }
        }

        /// <summary>
        /// Write a line with a count for the report.
        /// </summary>
        public static void WriteCountLine(PulseReport c, int count)
        {
            if (c == null)
            {
                return;
            }

            // Unlike the other writers, this reads c.Payload directly and puts the count first,
            // then the workbook name and the elapsed time.
            var message = string.Format(Localization.Messages.Oo(), count, c.Payload.WorkbookName, c.Elapsed);
            LogForwarder.ReportMessage(c, -1, message, true);
        }

        /// <summary>
        /// Try to log an exception for the report.
        /// </summary>
        public static bool TryLogException(PulseReport context, Exception e)
        {
            // The report is passed on as given with a null message, and the bool result of
            // LogForwarder.ReportFailure is returned.
            return LogForwarder.ReportFailure(context, e, null);
        }

        /// <summary>
        /// Log a message for the report.
        /// </summary>
        public static void LogMessage(PulseReport context, string message)
        {
            // This uses the same overload as TryLogException but passes the message instead of an
            // exception; the result is dropped.
            LogForwarder.ReportFailure(context, null, message);
        }

        /// <summary>
        /// Log an error.
        /// </summary>
        public static void LogError(Exception ex)
        {
            if (!LogForwarder.IsEnabled())
            {
                return;
            }

            LogForwarder.ReportException(ex);
        }

        /// <summary>
        /// Log an error with details.
        /// </summary>
        public static void LogDetailedError(string name, string status, string userName, int viewIdx, long timeMs, long? refreshTimeMs, Exception ex)
        {
            if (!LogForwarder.IsEnabled())
            {
                return;
            }

            LogForwarder.ReportFailedOperation(name, status, userName, viewIdx, timeMs, refreshTimeMs, ex);
        }

        /// <summary>
        /// Create a report with fixed properties.
        /// </summary>
        private static PulseReport Create(string eventName, Microsoft.Office.Interop.Excel.Workbook wb, Microsoft.Office.Interop.Excel.Worksheet ws, string macroName, string montype, bool isNewEvent)
        {
            // Reading Name, FullName or Parent from the Excel interop objects, or the forwarding
            // call itself, can throw. Any exception ends in a Debug log and a null report.
            try
            {
                // create new entry
                var fileContext = new SliceLogEntry()
                {
                    Label = string.IsNullOrEmpty(macroName) ? null : macroName,
                    Source = montype
                };

                if (ws != null)
                {
                    fileContext.WorksheetName = ws.Name;
                    // An explicit workbook wins. Otherwise the sheet's Parent is used, and if it
                    // is not a Workbook the workbook fields stay null.
                    wb = wb ?? ws.Parent as Microsoft.Office.Interop.Excel.Workbook;
                }

                if (wb != null)
                {
                    fileContext.WorkbookName = wb.Name;
                    fileContext.WorkbookPath = wb.FullName;
                }

                // log to SliceLog
                var context = LogForwarder.StartReport(eventName, fileContext, isNewEvent);
                return context;
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, Localization.Messages.OP(), eventName);
                return null;
            }
        }
    }
}
