using NLog;
using System;

namespace Pelbedex.TM1
{
    public partial class AddIn
    {
        private static readonly Logger logger = LogManager.GetLogger("Pelbedex.TM1");

        public static void Trace(string message, params object[] args) => Write(LogLevel.Trace, null, message, args);

        public static void Debug(string message, params object[] args) => Write(LogLevel.Debug, null, message, args);

        public static void Debug(Exception exception, string message = null, params object[] args) => Write(LogLevel.Debug, exception, message, args);

        public static void Info(string message, params object[] args) => Write(LogLevel.Info, null, message, args);

        public static void Info(Exception exception, string message, params object[] args) => Write(LogLevel.Info, exception, message, args);

        public static void Warn(string message, params object[] args) => Write(LogLevel.Warn, null, message, args);

        public static void Warn(Exception exception, string message, params object[] args) => Write(LogLevel.Warn, exception, message, args);

        public static void Error(string message, params object[] args) => Write(LogLevel.Error, null, message, args);

        public static void Error(Exception exception, string message = null, params object[] args) => Write(LogLevel.Error, exception, message, args);

        /// <summary>Logs with the caller of these methods as the call site.</summary>
        private static void Write(LogLevel level, Exception exception, string message, object[] args)
        {
            logger.Log(typeof(AddIn), new LogEventInfo(level, logger.Name, null, message, args, exception));
        }
    }
}
