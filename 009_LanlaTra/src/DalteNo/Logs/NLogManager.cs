using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations;
using DalteNo.Logs.Rules;

using NLog;
using NLog.Config;
using NLog.Filters;
using NLog.Layouts;
using NLog.Targets;

namespace DalteNo.Logs {
    /// <summary>
    /// This class will set the configuration for the logger
    /// </summary>
    public static class NLogManager {
        /// <summary>
        /// A private factory keeps the agent's configuration separate from the host application's
        /// NLog setup.
        /// </summary>
        private static readonly LogFactory NLogFactory = new LogFactory();
        /// <summary>
        /// Captured once per process, so every reconfiguration reuses the same file-name timestamp.
        /// </summary>
        private static readonly DateTimeOffset OpenTime = DateTimeOffset.Now;
        private static readonly MemoryBufferTarget MemoryBuffer = new MemoryBufferTarget();

        // rules described by convention
        private static readonly IReadOnlyList<ILoggerRuleConvention> Rules = new List<ILoggerRuleConvention>() {
            new DetailedFindingsRuleConvention(),
            new CommunicationRuleConvention(),
            new GlobalLoggerRuleConvention()
        };

        public static ILogger CreateLogger(string namedLogger) {
            return NLogFactory.GetLogger(namedLogger);
        }

        /// <summary>
        /// Replay runs only after the new configuration is in place, so buffered events go to the
        /// real targets and not back into the memory buffer.
        /// </summary>
        public static void ConfigureAndReload(string logSource, string logDirectory) {
            var logConfig = new LoggingConfiguration();

            // load configuration variables, set or redefine custom values.
            SetVariables(logConfig, logSource, logDirectory);

            // Rules receive a snapshot of the variables, so they read the values set just above.
            var vars = logConfig.Variables.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            // Rule order matters; a Final rule stops events from reaching the rules after it.
            foreach(var rule in Rules) {
                // create the rule
                LoggingRule loggingRule = rule.CreateRule(vars);

                // configure the rule with common elements
                AddCommonFilters(loggingRule);

                // apply the rule
                logConfig.LoggingRules.Add(loggingRule);
            }

            // Apply configuration
            NLogFactory.Configuration = logConfig;

            ReplayMemoryLog();
        }

        /// <summary>
        /// Meant to run before ConfigureAndReload. Once messages have been taken, the shared buffer
        /// stays disabled, so buffering cannot be re-enabled.
        /// </summary>
        public static void ConfigureMemoryBufferingAndReload() {
            LoggingConfiguration newconfig = new LoggingConfiguration();
            newconfig.AddTarget("memory-buffer", MemoryBuffer);
            newconfig.AddRuleForAllLevels(MemoryBuffer, "*");

            NLogFactory.Configuration = newconfig;
        }

        /// <summary>
        /// If we had any logs in memory buffer we need to dump them in the logfile.
        /// This routine takes the current memory buffer and outputs it to the logger
        /// with the same log names as we normally use. The log entry dates are preserved.
        /// </summary>
        private static void ReplayMemoryLog() {
            // The dropped count is read along with the messages, because TakeMessages resets it.
            var messages = MemoryBuffer.TakeMessages(out int dropped);
            if(messages != null && messages.Any()) {
                var logger = CreateLogger("global:replay");
                logger.Info($"Replaying buffered logs ({dropped} events were discarded)...");
                foreach(var message in messages) {
                    // The original LogEventInfo is logged again, keeping its timestamp, logger
                    // name and level.
                    logger.Log(message);
                }
                logger.Info($"Completed replay of {messages.Count} buffered logs.");
            }
        }

        /// <summary>
        /// Causes Agent to reconfigure loggers when agent.logger.level changes.
        /// </summary>
        public static void MonitorForLevelChanges(IConfiguration config) {
            config.ConfigChanged += (o, e) => {
                // Other settings changes are ignored; only this key triggers a level change.
                if(e.ChangedValueKeys.Contains("agent.logger.level")) {
                    ReconfigureLogLevelAndReload(config.GetStringValue("agent.logger.level"));
                }
            };
        }

        public static void ReconfigureLogLevelAndReload(string logLevel) {
            ReconfigureLogLevelAndReload(FromString(logLevel));
        }

        /// <summary>
        /// Sets the log level on the currently running Telrario instance, 
        /// using the supplied LoggingLevel.
        /// </summary>
        /// <param name="logLevel">A valid LoggingLevel.</param>
        public static void ReconfigureLogLevelAndReload(LoggingLevel logLevel) {

            // Warn is the fallback for any value not listed in the switch.
            NLog.LogLevel nlogLevel = LogLevel.Warn;
            switch(logLevel) {
                case LoggingLevel.LoggingDisabled:
                    nlogLevel = LogLevel.Off;
                    break;
                case LoggingLevel.Error:
                    nlogLevel = LogLevel.Error;
                    break;
                case LoggingLevel.Warning:
                    nlogLevel = LogLevel.Warn;
                    break;
                case LoggingLevel.Info:
                    nlogLevel = LogLevel.Info;
                    break;
                case LoggingLevel.Debug:
                    nlogLevel = LogLevel.Debug;
                    break;
                case LoggingLevel.Verbose:
                    nlogLevel = LogLevel.Trace;
                    break;
            }

            var logger = NLogFactory.GetLogger("NLogManager");
            // This message passes the old threshold, and the next one passes the new threshold, so
            // either may be suppressed.
            logger.Info($"Applying new log level '{logLevel}'.");
            // The global threshold caps every rule without rebuilding the configuration.
            NLogFactory.GlobalThreshold = nlogLevel;
            logger.Info($"Log level is now at '{logLevel}'.");
        }

        private static void SetVariables(LoggingConfiguration logConfig, string logSource, string logDirectory) {
            // The doubled braces produce a literal "${processid}" layout renderer, followed by the
            // open time, e.g. "${processid}_2020_01_31_235959123".
            logConfig.Variables["telrarioLogFileSuffix"] = string.Format("${{processid}}_{0:yyyy_MM_dd_HHmmssfff}", OpenTime);
            logConfig.Variables["telrarioLogSource"] = logSource;
            logConfig.Variables["telrarioLogDirectory"] = logDirectory;
        }

        /// <summary>
        /// Adds filters common to all log rules.
        /// </summary>
        private static void AddCommonFilters(LoggingRule rule) {
            // default behavior is to log anything not covered by a filter
            rule.DefaultFilterResult = FilterResult.Log;
            // add additional conditions (see RepeatedMessageFilter for example)
            rule.Filters.Add(new RepeatedMessageFilter());
        }

        private static LoggingLevel FromString(string me) {
            // Case-insensitive. "fatal" maps to Error, and unknown text maps to Warning. A null
            // argument throws here.
            switch(me.ToLower()) {
                case "trace":
                    return LoggingLevel.Verbose;
                case "debug":
                    return LoggingLevel.Debug;
                case "info":
                    return LoggingLevel.Info;
                case "warn":
                    return LoggingLevel.Warning;
                case "error":
                    return LoggingLevel.Error;
                case "fatal":
                    return LoggingLevel.Error;
                case "disabled":
                    return LoggingLevel.LoggingDisabled;
                case "off":
                    return LoggingLevel.LoggingDisabled;
                default:
                    return LoggingLevel.Warning;
            }

        }
    }
}
