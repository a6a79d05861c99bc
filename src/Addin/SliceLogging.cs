/*
 * Buffers log events in memory and prepares them for sending. SliceLogQueue holds events in
 * arrival order up to a fixed capacity, all under one lock, and discards the oldest when full.
 * Every loss is added to a counter that is only changed through Interlocked, so a heartbeat can
 * read it or take it without the lock. A sender drains batches with DequeueBatch and can put a
 * failed batch back with Requeue. FieldTruncator caps string fields in place, PayloadEncoder turns
 * a batch into compact UTF-8 JSON, gzips it and reads boolean flags from a response body, and
 * MessageFilter recognizes lines such as "request on GET /name".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.IO;
using System.IO.Compression;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using NLog.Config;
using NLog.Targets;
using Pelbedex.TM1.Pulse.Shipping;

namespace Addin
{
    /// <summary>
    /// Bounded in-memory buffer of log events. When the buffer is full the oldest event is
    /// dropped and counted.
    /// </summary>
    internal class SliceLogQueue
    {
        /// <summary>
        /// The parameterless constructor uses this value, so eviction starts when a 5001st event
        /// arrives.
        /// </summary>
        public const int DefaultCapacity = 5000;
        private readonly object _consumeLock = new object();
        private readonly int _capacity;
        private readonly LinkedList<SliceLogEvent> _events = new LinkedList<SliceLogEvent>();
        /// <summary>
        /// Counts events lost since the last TakeDroppedCount: evictions, Requeue overflow, Drain
        /// and AddDropped amounts.
        /// </summary>
        private long _droppedSinceLastHeartbeat;

        public SliceLogQueue() : this(DefaultCapacity) { }

        public SliceLogQueue(int capacity)
        {
            _capacity = capacity;
        }

        public int GetCount()
        {
            lock (_consumeLock) { return _events.Count; }
        }

        public long GetDroppedCount()
        {
            return Interlocked.Read(ref _droppedSinceLastHeartbeat);
        }

        public void Enqueue(SliceLogEvent sliceLogEvent)
        {
            // A null event is ignored and is not counted as dropped.
            if (sliceLogEvent == null)
            {
                return;
            }

            lock (_consumeLock)
            {
                // Eviction happens before the add, so the count never exceeds capacity. With
                // capacity 3 holding a, b, c, enqueuing d leaves b, c, d and raises the counter by
                // 1.
                if (_events.Count >= _capacity)
                {
                    _events.RemoveFirst();
                    Interlocked.Increment(ref _droppedSinceLastHeartbeat);
                }

                _events.AddLast(sliceLogEvent);
            }
        }

        /// <summary>
        /// Drains up to <paramref name="maxCount"/> events from the head of the buffer under
        /// the consume lock.
        /// </summary>
        public List<SliceLogEvent> DequeueBatch(int maxCount)
        {
            // Always returns a list, never null. The list is empty when the buffer is empty or
            // maxCount is zero or less.
            List<SliceLogEvent> drained = new List<SliceLogEvent>();
            lock (_consumeLock)
            {
                while (drained.Count < maxCount && _events.Count > 0)
                {
                    drained.Add(_events.First.Value);
                    _events.RemoveFirst();
                }
            }
            return drained;
        }

        /// <summary>
        /// Puts events back at the head of the buffer in their original order. If the buffer
        /// fills up part way, the events not yet put back are counted as dropped.
        /// </summary>
        public void Requeue(IList<SliceLogEvent> drained)
        {
            if (drained == null)
            {
                return;
            }

            lock (_consumeLock)
            {
                // Walking backwards and adding each event at the head restores the original order.
                // Putting back a, b, c adds c, then b, then a, so a, b, c sit ahead of any events
                // enqueued in the meantime.
                for (int i = drained.Count - 1; i >= 0; i--)
                {
                    if (_events.Count >= _capacity)
                    {
                        // Indices 0 to i have not been put back, which is i + 1 events. If the
                        // buffer fills after c went back at i = 2, then at i = 1 a and b remain
                        // and 2 is added.
                        Interlocked.Add(ref _droppedSinceLastHeartbeat, i + 1);
                        return;
                    }
                    _events.AddFirst(drained[i]);
                }
            }
        }

        /// <summary>
        /// Drops everything currently buffered and counts it as dropped.
        /// </summary>
        public int Drain()
        {
            lock (_consumeLock)
            {
                int cleared = _events.Count;
                _events.Clear();
                Interlocked.Add(ref _droppedSinceLastHeartbeat, cleared);
                return cleared;
            }
        }

        public void AddDropped(long amount)
        {
            Interlocked.Add(ref _droppedSinceLastHeartbeat, amount);
        }

        /// <summary>
        /// The read and the reset to zero happen as one atomic step, so a concurrent drop lands
        /// either in this value or in the next one, never in both or neither.
        /// </summary>
        public long TakeDroppedCount()
        {
            return Interlocked.Exchange(ref _droppedSinceLastHeartbeat, 0);
        }
    }

    internal static class PayloadEncoder
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.None
        };

        public static byte[] ToJsonBytes(SliceLogBatch batch)
        {
            // UTF8Encoding(false) writes no byte order mark, so the bytes begin directly with the
            // JSON.
            return new UTF8Encoding(false).GetBytes(JsonConvert.SerializeObject(batch, Settings));
        }

        public static byte[] Gzip(byte[] raw)
        {
            using (MemoryStream output = new MemoryStream())
            {
                // The GZipStream is disposed before ToArray so that the last compressed block and
                // the gzip footer are written. Reading output any earlier would yield an
                // incomplete stream.
                using (GZipStream gzip = new GZipStream(output, CompressionMode.Compress))
                {
                    gzip.Write(raw, 0, raw.Length);
                }
                return output.ToArray();
            }
        }

        public static string FormatUtc(DateTime utc)
        {
            // "o" produces round-trip ISO 8601 with seven fractional digits and a trailing Z. A
            // value of Unspecified kind is treated as local time and shifted to UTC.
            return utc.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// True only when the response body carries the field as a boolean true. A missing
        /// field or an unparseable body reads as false.
        /// </summary>
        public static bool HasTrueFlag(string body)
        {
            try
            {
                // A null body parses as an empty object and yields false. A body that is not a
                // JSON object throws a JsonException and is caught. A string "true" is not of type
                // Boolean, so it also yields false.
                JToken token = JObject.Parse(body ?? "{}")[SliceLogging.TrimmedBodyField];
                return token != null && token.Type == JTokenType.Boolean && (bool)token;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// This mirrors HasTrueFlag for AcceptedBodyField and is true only for an explicit boolean
        /// false. A missing, non-boolean or unparseable field gives false, so absence never reads
        /// as rejection.
        /// </summary>
        public static bool HasFalseFlag(string body)
        {
            try
            {
                JToken token = JObject.Parse(body ?? "{}")[SliceLogging.AcceptedBodyField];
                return token != null && token.Type == JTokenType.Boolean && !(bool)token;
            }
            catch (JsonException)
            {
                return false;
            }
        }
    }

    internal static class FieldTruncator
    {
        public const int MessageMaxLength = 8192;
        public const int ExceptionMaxLength = 16384;
        public const int MdxMaxLength = 32768;
        public const int FieldMaxLength = 1024;
        public const int SmallFieldMaxLength = 200;
        public const int LargeBufferLength = 2097152;

        /// <summary>
        /// Changes the event in place, and null fields stay null. Timestamp and the numeric fields
        /// are not touched. The event must not be null.
        /// </summary>
        public static void TruncateEvent(SliceLogEvent sliceLogEvent)
        {
            sliceLogEvent.Message = Truncate(sliceLogEvent.Message, MessageMaxLength);
            sliceLogEvent.Exception = Truncate(sliceLogEvent.Exception, ExceptionMaxLength);
            sliceLogEvent.Mdx = Truncate(sliceLogEvent.Mdx, MdxMaxLength);
            sliceLogEvent.EventId = Truncate(sliceLogEvent.EventId, FieldMaxLength);
            sliceLogEvent.Kind = Truncate(sliceLogEvent.Kind, FieldMaxLength);
            sliceLogEvent.Level = Truncate(sliceLogEvent.Level, FieldMaxLength);
            sliceLogEvent.Operation = Truncate(sliceLogEvent.Operation, FieldMaxLength);
            sliceLogEvent.Outcome = Truncate(sliceLogEvent.Outcome, FieldMaxLength);
            sliceLogEvent.OperationId = Truncate(sliceLogEvent.OperationId, FieldMaxLength);
            sliceLogEvent.Workbook = Truncate(sliceLogEvent.Workbook, FieldMaxLength);
            sliceLogEvent.WorkbookPath = Truncate(sliceLogEvent.WorkbookPath, FieldMaxLength);
            sliceLogEvent.Sheet = Truncate(sliceLogEvent.Sheet, FieldMaxLength);
            sliceLogEvent.ContextSource = Truncate(sliceLogEvent.ContextSource, FieldMaxLength);
            sliceLogEvent.Instance = Truncate(sliceLogEvent.Instance, FieldMaxLength);
            sliceLogEvent.TM1User = Truncate(sliceLogEvent.TM1User, FieldMaxLength);
            sliceLogEvent.TM1Logins = Truncate(sliceLogEvent.TM1Logins, FieldMaxLength);
            sliceLogEvent.Cube = Truncate(sliceLogEvent.Cube, FieldMaxLength);
            sliceLogEvent.ActiveFormId = Truncate(sliceLogEvent.ActiveFormId, FieldMaxLength);
            sliceLogEvent.Logger = Truncate(sliceLogEvent.Logger, FieldMaxLength);
        }

        public static void TruncateClient(SliceLogClient client)
        {
            client.SliceVersion = Truncate(client.SliceVersion, FieldMaxLength);
            client.ExcelVersion = Truncate(client.ExcelVersion, FieldMaxLength);
            client.Bitness = Truncate(client.Bitness, FieldMaxLength);
            client.ComputerName = Truncate(client.ComputerName, FieldMaxLength);
            client.WindowsUser = Truncate(client.WindowsUser, FieldMaxLength);
            client.SessionId = Truncate(client.SessionId, FieldMaxLength);
            client.ArcUrl = Truncate(client.ArcUrl, FieldMaxLength);
        }

        private static string Truncate(string value, int max)
        {
            // Keeps the first max characters: a 10000-character message becomes its first 8192,
            // while one of exactly 8192 stays as it is.
            return value != null && value.Length > max ? value.Substring(0, max) : value;
        }
    }

    internal static class MessageFilter
    {
        public static bool IsFiltered(string message)
        {
            // Null or empty text is never filtered. "  Request on GET /cubes" matches because
            // leading whitespace and any case are allowed, but "request on GET cubes" does not,
            // since a slash must follow the method.
            return !string.IsNullOrEmpty(message) && RequestLogLine.IsMatch(message);
        }

        private static readonly Regex RequestLogLine = new Regex(
            @"^\s*request on\s+(?<method>[A-Za-z][A-Za-z0-9]*)\s+/(?<name>[^\s\[]+)",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    }
}
