/*
 * Ships the add-in's Pulse events to the Pulse server. PulseReporter configures it with the session
 * of the settings (sending on or off, the server URL, the client description); PulseLogTarget adds
 * the add-in's log lines, SliceLogger the operations it reports, PulseReporter the active workbook
 * and sheet, which are the context of every later event. Events wait in a SliceLogQueue and go out
 * in batches: gzip JSON POSTs every few seconds and on SendPending(); a batch the server does not take is
 * put back for the next send.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using App.Http;
using NLog;
using Pelbedex.TM1.Pulse.Shipping;

namespace Addin
{
    internal static class LogForwarder
    {
        public const int BatchSize = 500;
        public const int SendIntervalMs = 5000;

        private static readonly SliceLogQueue Queue = new SliceLogQueue();
        private static readonly ConfigurationChain Chain = new ConfigurationChain();
        private static readonly ApiClient Client = new ApiClient();
        private static readonly ConcurrentDictionary<PulseReport, bool> Running = new ConcurrentDictionary<PulseReport, bool>();
        private static readonly object SendLock = new object();
        private static volatile LogSession session;
        private static Timer timer;

        /// <summary>
        /// Takes the session: with sending on and a server URL, events are kept and sent every
        /// SendIntervalMs; otherwise the timer stops and what waits is dropped.
        /// </summary>
        public static void Configure(LogSession logSession)
        {
            if (logSession.Client != null) FieldTruncator.TruncateClient(logSession.Client);
            session = logSession;
            timer?.Dispose();
            timer = null;
            if (IsEnabled())
                timer = new Timer(_ => SendPending(), null, SendIntervalMs, SendIntervalMs);
            else
                Queue.Drain();
        }

        public static bool IsEnabled()
        {
            LogSession current = session;
            return current != null && current.IsEnabled && !string.IsNullOrEmpty(current.SourceName);
        }


        /// <summary>Whether an operation of that event name is running (created and not yet completed).</summary>
        public static bool IsRunning(string eventName) => Running.Keys.Any(r => r.Server == eventName);

        /// <summary>One log line of the add-in.</summary>
        public static void Add(string level, string logger, string message, string exception)
        {
            if (!IsEnabled()) return;
            SliceLogEvent e = NewEvent(SliceLogEvent.KindLog, level, null);
            e.Logger = logger;
            e.Message = message;
            e.Exception = exception;
            Enqueue(e);
        }

        /// <summary>The active workbook and sheet: the context of the events that follow.</summary>
        public static void ReportActiveWorkbook(string name, string fullName, string sheet)
        {
            Chain.SetFallback(name, fullName, sheet);
        }

        /// <summary>
        /// Starts an operation report for the event name. A new event pushes the entry's workbook
        /// and sheet as the context until the report completes; otherwise the report runs in the
        /// active context.
        /// </summary>
        public static PulseReport StartReport(string eventName, SliceLogEntry entry, bool isNew)
        {
            PulseContext context = isNew ? Chain.Push(entry.WorkbookName, entry.WorkbookPath, entry.WorksheetName, null) : Chain.GetActive();
            PulseReport report = new PulseReport(context) { Server = eventName, Payload = entry };
            Running[report] = isNew;
            return report;
        }


        /// <summary>
        /// A message of the report. With a time (0 or more) it completes the operation: one
        /// operation event with the duration, sent once; with -1 it is a log line of the operation.
        /// </summary>
        public static void ReportMessage(PulseReport report, long timeMs, string message, bool showMsgBox)
        {
            if (report == null || !IsEnabled()) return;
            if (timeMs < 0)
            {
                SliceLogEvent line = NewEvent(SliceLogEvent.KindLog, LogLevel.Info.Name, report.Instance);
                line.OperationId = report.SessionId.ToString();
                line.Message = message;
                Enqueue(line);
                return;
            }
            if (!report.TryComplete()) return;
            if (Running.TryRemove(report, out bool pushed) && pushed) Chain.Retire(report.Instance);
            SliceLogEvent e = NewEvent(SliceLogEvent.KindOperation, report.HasError ? LogLevel.Error.Name : LogLevel.Info.Name, report.Instance);
            e.Operation = report.Server;
            e.OperationId = report.SessionId.ToString();
            e.DurationMs = timeMs;
            e.Cube = report.Payload?.CubeName;
            e.Message = message ?? report.ErrorMessage;
            e.Exception = report.Error?.ToString();
            Enqueue(e);
        }

        /// <summary>Records the failure on the report (the first one counts) and sends it as an error line; false without a report or while off.</summary>
        public static bool ReportFailure(PulseReport report, Exception exception, string message)
        {
            if (report == null || !IsEnabled()) return false;
            report.RecordFailure(exception, message);
            SliceLogEvent e = NewEvent(SliceLogEvent.KindLog, LogLevel.Error.Name, report.Instance);
            e.OperationId = report.SessionId.ToString();
            e.Message = message;
            e.Exception = exception?.ToString();
            Enqueue(e);
            return true;
        }

        public static void ReportException(Exception exception)
        {
            SliceLogEvent e = NewEvent(SliceLogEvent.KindLog, LogLevel.Error.Name, null);
            e.Message = exception.Message;
            e.Exception = exception.ToString();
            Enqueue(e);
        }

        /// <summary>A failed operation with its details: name, status, TM1 user, form, time and query time.</summary>
        public static void ReportFailedOperation(string name, string status, string userName, int viewIdx, long timeMs, long? refreshTimeMs, Exception exception)
        {
            SliceLogEvent e = NewEvent(SliceLogEvent.KindOperation, LogLevel.Error.Name, null);
            e.Operation = name;
            e.Outcome = status;
            e.TM1User = userName;
            e.ActiveFormId = viewIdx.ToString();
            e.DurationMs = timeMs;
            e.QueryMs = refreshTimeMs;
            e.Message = exception?.Message;
            e.Exception = exception?.ToString();
            Enqueue(e);
        }

        /// <summary>Sends what waits, in batches of BatchSize; stops at the first batch the server does not take and keeps it.</summary>
        public static void SendPending()
        {
            lock (SendLock)
            {
                LogSession current = session;
                while (current != null && IsEnabled())
                {
                    List<SliceLogEvent> events = Queue.DequeueBatch(BatchSize);
                    if (events.Count == 0) return;
                    SliceLogBatch batch = new SliceLogBatch
                    {
                        SchemaVersion = SliceLogBatch.CurrentSchemaVersion,
                        BatchId = Guid.NewGuid().ToString(),
                        Client = current.Client,
                        Events = events
                    };
                    CallResult result = Client.PostPayload(current.SourceName, PayloadEncoder.Gzip(PayloadEncoder.ToJsonBytes(batch)));
                    if (result.GetStatusCode() < 200 || result.GetStatusCode() > 299)
                    {
                        Queue.Requeue(events);
                        return;
                    }
                }
            }
        }

        /// <summary>An event stamped now, in the given context or the active one; the TM1 user comes from the session's lookup of the instance.</summary>
        private static SliceLogEvent NewEvent(string kind, string level, PulseContext context)
        {
            context = context ?? Chain.GetActive();
            Func<string, string> formatter = session?.Formatter;
            return new SliceLogEvent
            {
                EventId = Guid.NewGuid().ToString(),
                Timestamp = PayloadEncoder.FormatUtc(DateTime.UtcNow),
                Kind = kind,
                Level = level,
                Workbook = context.Workbook,
                WorkbookPath = context.WorkbookPath,
                Sheet = context.Sheet,
                Instance = context.Instance,
                ContextSource = context.Source,
                TM1User = context.Instance == null || formatter == null ? null : formatter(context.Instance)
            };
        }

        private static void Enqueue(SliceLogEvent e)
        {
            FieldTruncator.TruncateEvent(e);
            Queue.Enqueue(e);
        }
    }
}
