/*
 * Holds the settings of one logging session: enable and running flags, a source name, the log
 * service client and an optional string-to-string formatting function.
 */
using System;
using YamlDotNet.Serialization;

namespace Addin
{
    /// <summary>
    /// State of a logging session.
    /// </summary>
    internal class LogSession
    {
        public bool IsEnabled { get; set; }

        public bool IsRunning { get; set; }

        public string SourceName { get; set; }

        /// <summary>
        /// Client for the slice log service.
        /// </summary>
        public Pelbedex.TM1.Pulse.Shipping.SliceLogClient Client { get; set; }

        public Func<string, string> Formatter { get; set; }
    }
}
