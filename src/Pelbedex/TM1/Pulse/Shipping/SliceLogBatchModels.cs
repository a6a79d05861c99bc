/*
 * Defines the wire shape of a shipment: a batch that carries a schema version, a batch id, a
 * client description and a list of events. Newtonsoft.Json serializes it with the property names
 * as written here.
 */
using System.Collections.Generic;

namespace Pelbedex.TM1.Pulse.Shipping
{
    public class SliceLogBatch
    {
        /// <summary>
        /// No code in these classes sets SchemaVersion, so a new batch holds 0 until it is
        /// assigned.
        /// </summary>
        public const int CurrentSchemaVersion = 1;

        public int SchemaVersion { get; set; }

        public string BatchId { get; set; }

        public SliceLogClient Client { get; set; }

        public List<SliceLogEvent> Events { get; set; }
    }

    public class SliceLogClient
    {
        public string SliceVersion { get; set; }
        public string ExcelVersion { get; set; }
        public string Bitness { get; set; }
        public string ComputerName { get; set; }
        public string WindowsUser { get; set; }
        public string SessionId { get; set; }
        public string ArcUrl { get; set; }
    }

    /// <summary>
    /// One telemetry event. Optional fields are <c>null</c> when not applicable; the JSON
    /// serializer drops nulls so the wire body stays compact.
    /// </summary>
    public class SliceLogEvent
    {
        /// <summary>
        /// Values for Kind that separate operation events from plain log events.
        /// </summary>
        public const string KindOperation = "Operation";
        public const string KindLog = "Log";

        public string EventId { get; set; }

        /// <summary>
        /// FieldTruncator leaves this field alone, unlike the other text fields.
        /// </summary>
        public string Timestamp { get; set; }

        public string Kind { get; set; }

        public string Level { get; set; }

        public string Operation { get; set; }

        public string Outcome { get; set; }

        public string OperationId { get; set; }

        /// <summary>
        /// Nullable, so an unset value stays null and is left out of the JSON instead of being sent
        /// as 0.
        /// </summary>
        public long? DurationMs { get; set; }

        public long? QueryMs { get; set; }

        public string Workbook { get; set; }

        public string WorkbookPath { get; set; }
        public string Sheet { get; set; }

        public string ContextSource { get; set; }

        public string Instance { get; set; }

        public string TM1User { get; set; }

        public string TM1Logins { get; set; }

        public string Cube { get; set; }

        public string ActiveFormId { get; set; }

        public long? RowCount { get; set; }

        public long? CellCount { get; set; }

        public long? MdxLength { get; set; }

        /// <summary>
        /// FieldTruncator caps this at 32768 characters, well above the 1024 limit for ordinary
        /// text fields.
        /// </summary>
        public string Mdx { get; set; }

        public string Logger { get; set; }

        public string Message { get; set; }

        public string Exception { get; set; }
    }
}
