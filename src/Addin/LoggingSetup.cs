/*
 * Configures NLog from code with a single file target. It creates the log folder under APPDATA
 * when missing and sets the minimum level from AddInConfig.Instance().DebugLogging. It assigns a fresh
 * configuration to LogManager, so any earlier targets and rules are dropped. It must run after
 * AddInConfig.Instance() is usable.
 */
using NLog;
using NLog.Config;
using NLog.Targets;
using System;
using System.IO;
using System.Windows;
namespace Addin
{
    static class LoggingSetup
    {
        public static void InitializeLogging()
        {
            string logFolder = Environment.GetEnvironmentVariable("APPDATA") + Path.DirectorySeparatorChar + Labels.LogFolderName;
            if (!Directory.Exists(logFolder))
            {
                // CreateDirectory also creates any missing parent folders.
                Directory.CreateDirectory(logFolder);
            }

            string logFile = logFolder + Path.DirectorySeparatorChar + Labels.LogFileName;

            LoggingConfiguration config = new LoggingConfiguration();

            FileTarget fileTarget = new FileTarget();
            config.AddTarget("Error Log", fileTarget);
            fileTarget.Layout = "${longdate}:source=${callsite}:thread=${threadid}:${level}:message=${message}${newline}${exception:format=tostring,Data}";
            fileTarget.FileName = logFile;

            LoggingRule rule = null;
            // When G() is true, entries from Debug upward are written; otherwise the minimum is
            // Info and Debug calls, such as those in WorkbookEvents, are discarded.
            if (AddInConfig.Instance().DebugLogging)
            {
                fileTarget.Layout = "${longdate}:source=${callsite}:thread=${threadid}:${level}:message=${message}${newline}${exception:format=tostring,Data}";
                rule = new LoggingRule("*", LogLevel.Debug, fileTarget);
            }
            else
            {
                rule = new LoggingRule("*", LogLevel.Info, fileTarget);
            }

            config.LoggingRules.Add(rule);
            // Assigning Configuration takes effect at once for all loggers, replacing any earlier
            // setup.
            LogManager.Configuration = config;
        }
    }
}
