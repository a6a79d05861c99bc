/*
 * Carries the context attached to one logged event: workbook and worksheet identity, an optional
 * label, view and status details, and nullable counters. SliceLogger fills it in Create and later
 * overwrites Status, FirstIndex, Duration and ViewName before forwarding messages.
 */
using Pelbedex.TM1.Pulse.Shipping;

namespace Addin
{
    /// <summary>
    /// Contextual information that is passed as a non-string object to SliceLog.
    /// </summary>
    internal class SliceLogEntry
    {
        /// <summary>
        /// The name of the workbook.
        /// </summary>
        public string WorkbookName { get; set; }

        /// <summary>
        /// The full path of the workbook.
        /// </summary>
        public string WorkbookPath { get; set; }

        /// <summary>
        /// The name of the worksheet.
        /// </summary>
        public string WorksheetName { get; set; }

        /// <summary>
        /// This is null rather than empty when Create receives no macro name.
        /// </summary>
        public string Label { get; set; }

        public string[] Arguments { get; set; }

        public string CubeName { get; set; }

        public string ViewName { get; set; }

        public long? FirstIndex { get; set; }

        public long? LastIndex { get; set; }

        public string Status { get; set; }

        public long? Duration { get; set; }

        public string Source { get; set; }

        public string Target { get; set; }

        public string Notes { get; set; }

        public string Reference { get; set; }
    }
}
