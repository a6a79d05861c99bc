/*
 * Feeds NLog events into the Pulse forwarder. The target, named from SliceLogging.PulseTargetName,
 * passes each event's level name, short logger name, formatted text and exception text to
 * LogForwarder.Add. SetEnabled adds or removes that target and its rule at runtime under a shared
 * lock. It then reconfigures existing loggers so the change applies to them right away.
 */
using System;
using NLog;
using NLog.Config;
using NLog.Targets;
using Pelbedex.TM1.Pulse.Shipping;

namespace Addin
{
    /// <summary>
    /// NLog target added to the running configuration in memory (no XML) when Pulse logging
    /// is enabled and removed again when it is disabled. Its rule covers the configured user
    /// minimum level up to <see cref="NLog.LogLevel.Fatal"/>.
    /// </summary>
    [Target("PulseLog")]
    internal sealed class PulseLogTarget : Target
    {
        /// <summary>
        /// Static, so SetEnabled calls from any thread are serialized and the check for the target
        /// stays together with the add or remove that follows it.
        /// </summary>
        private static readonly object _updateLock = new object();

        public PulseLogTarget()
        {
            Name = SliceLogging.PulseTargetName;
        }

        protected override void Write(LogEventInfo logEvent)
        {
            if (!LogForwarder.IsEnabled() || MessageFilter.IsFiltered(logEvent.Message))
            {
                return;
            }

            LogForwarder.Add(
                logEvent.Level.Name,
                ShortLoggerName(logEvent.LoggerName),
                logEvent.FormattedMessage,
                logEvent.Exception == null ? null : logEvent.Exception.ToString()
            );
        }

        /// <summary>
        /// Adds or removes the target and its rule, then reconfigures the existing loggers.
        /// </summary>
        public static void SetEnabled(bool enabled)
        {
            lock (_updateLock)
            {
                LoggingConfiguration config = LogManager.Configuration;
                // With no configuration loaded there is nothing to attach to, so the call returns
                // without changes.
                if (config == null)
                {
                    return;
                }

                bool hasTarget = config.FindTargetByName(SliceLogging.PulseTargetName) != null;

                // Checking for an existing target makes repeated calls harmless: enabling twice
                // does not add a second target or rule.
                if (enabled && !hasTarget)
                {
                    PulseLogTarget target = new PulseLogTarget();
                    config.AddTarget(target);
                    config.AddRule(Pelbedex.TM1.Settings.UserMinimumLevel, LogLevel.Fatal, target, SliceLogging.PulseRuleGroup);
                    LogManager.ReconfigExistingLoggers();
                }
                else if (!enabled && hasTarget)
                {
                    // Walking backwards keeps RemoveAt from shifting rules not yet visited. Only
                    // rules whose single target is this one are removed.
                    for (int i = config.LoggingRules.Count - 1; i >= 0; i--)
                    {
                        LoggingRule rule = config.LoggingRules[i];
                        if (rule.Targets.Count == 1 && rule.Targets[0].Name == SliceLogging.PulseTargetName)
                        {
                            config.LoggingRules.RemoveAt(i);
                        }
                    }

                    config.RemoveTarget(SliceLogging.PulseTargetName);
                    LogManager.ReconfigExistingLoggers();
                }
            }
        }

        internal static string ShortLoggerName(string fullName)
        {
            if (string.IsNullOrEmpty(fullName))
            {
                return fullName;
            }

            int lastDot = fullName.LastIndexOf('.');
            // Keeps the text after the last dot: "Addin.Foo.Bar" becomes "Bar", a name with no dot
            // is returned unchanged, and a trailing dot yields an empty string.
            return lastDot >= 0 ? fullName.Substring(lastDot + 1) : fullName;
        }
    }
}
