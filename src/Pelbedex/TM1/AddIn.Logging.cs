using NLog;
using System;

namespace Pelbedex.TM1
{
    public partial class AddIn
    {
        private static readonly Logger logger = LogManager.GetLogger("Pelbedex.TM1");

        public static void Trace(string message, params object[] args) => logger.Trace(message, args);

        public static void Debug(string message, params object[] args) => logger.Debug(message, args);

        public static void Debug(Exception exception, string message = null, params object[] args) => logger.Debug(exception, message, args);

        public static void Info(string message, params object[] args) => logger.Info(message, args);

        public static void Info(Exception exception, string message, params object[] args) => logger.Info(exception, message, args);

        public static void Warn(string message, params object[] args) => logger.Warn(message, args);

        public static void Warn(Exception exception, string message, params object[] args) => logger.Warn(exception, message, args);

        public static void Error(string message, params object[] args) => logger.Error(message, args);

        public static void Error(Exception exception, string message = null, params object[] args) => logger.Error(exception, message, args);
    }
}
