using System;
using System.Collections.Generic;
using System.Linq;

using DalteNo.Configurations;
using DalteNo.Logs.Internal;
using DalteNo.Logs.Rules;

using NLog;
using NLog.Config;
using NLog.Filters;
using NLog.Layouts;
using NLog.LayoutRenderers;
using NLog.Targets;
using NLog.Targets.Wrappers;
using DalteNo.Logs.Internal.Renderers;
using DalteNo.Logs.Internal.Wrappers;


namespace DalteNo.Logs
{
    /// <summary>
    /// Manages log instances allotted to the Assess agent and related libraries.
    /// </summary>
    /// <remarks>
    /// https://github.com/NLog/NLog/wiki/Logging%20Configuration
    /// </remarks>
    public static class NLogManager
    {
        private static readonly LogFactory LogFactory;
        private static readonly DateTimeOffset StartupTime;
        private static readonly MemoryBufferTarget MemoryBufferTarget;
        private static readonly IReadOnlyList<ILoggerRuleConvention> LoggingConventions;


        /// <summary>
        /// Start time is captured once, so every file configured during this process shares one
        /// timestamp suffix.
        /// </summary>
        static NLogManager()
        {
            LogFactory = new LogFactory();
            StartupTime = DateTimeOffset.Now;
            MemoryBufferTarget = new MemoryBufferTarget();

            LoggingConventions = new List<ILoggerRuleConvention>
            {
                new DetailedFindingsRuleConvention(),
                new CommunicationRuleConvention(),
                new GlobalLoggerRuleConvention(),
            };

            // Register our custom renderers...
            LayoutRenderer.Register<CorrelationIdLayoutRenderer>(CorrelationIdLayoutRenderer.Name);
        }


        /// <summary>
        /// Creates a named logger.
        /// </summary>
        public static ILogger CreateLogger(string namedLogger)
        {
            return LogFactory.GetLogger(namedLogger);
        }

        /// <summary>
        /// Registers the appropriate logging rules and configures the logging layout.
        /// Configures NLog for the Assess agent.
        /// </summary>
        public static void ConfigureAndReload(string logSource, string logDirectory)
        {
            var loggingConfiguration = new LoggingConfiguration();
            ApplyTelrarioConfigurationConventions(loggingConfiguration, logSource, logDirectory);

            // Rules read the variables as fixed text, so the conventions must be applied before
            // the rules are built.
            var variableLookup = loggingConfiguration.Variables.ToDictionary(x => x.Key, x => x.Value);

            // Rule order matters: the findings and communication rules are Final, so they must
            // come before the catch-all global rule or their events would also reach the global
            // file.
            foreach (var loggerRuleConvention in LoggingConventions)
            {
                var rule = loggerRuleConvention.CreateRule(variableLookup);
                ApplyRuleConventions(rule);
                loggingConfiguration.LoggingRules.Add(rule);
            }

            LogFactory.Configuration = loggingConfiguration;

            // Finally, now that we've pushed this new configuration, replay everything that we've buffered thus far...
            ReplayMemoryBuffer();
        }

        /// <summary>
        /// Configures a memory buffer for log packets until <see cref="ConfigureAndReload(string,string)"/> is called.
        /// </summary>
        public static void ConfigureMemoryBufferingAndReload()
        {
            var config = new LoggingConfiguration();
            // The wrapper stamps the correlation id at log time; by replay the async context that
            // held it is gone.
            var capture = new CaptureCorrelationIdLayoutWrapper(MemoryBufferTarget);

            config.AddRuleForAllLevels(capture);

            LogFactory.Configuration = config;
        }


        /// <summary>
        /// Reads out all of the buffered logged events and writes them down to the configured targets.
        /// </summary>
        private static void ReplayMemoryBuffer()
        {
            var messages = MemoryBufferTarget.TakeMessages(out var lostCount);
            // TakeMessages drains the buffer, so a second reload replays nothing.
            if (messages == null || !messages.Any())
            {
                return;
            }

            var logger = CreateLogger("global:replay");
            logger.Info($"Replaying buffered logs ({lostCount} events were discarded)...");

            foreach (var logInfo in messages)
            {
                logger.Log(logInfo);
            }

            logger.Info($"Completed replay of {messages.Count} buffered logs.");
        }


        #region Log-level monitoring and associated methods

        /// <summary>
        /// Registers the configuration changed event and updates the log level when values change.
        /// </summary>
        public static void MonitorForLevelChanges(IConfiguration config)
        {
            // The handler re-reads the value on each change; a null value makes ParseLogLevel
            // throw inside the event.
            config.ConfigChanged += (sender, args) =>
            {
                var changed = args.ChangedValueKeys.Contains("agent.logger.level");
                if (changed)
                {
                    ReconfigureLogLevelAndReload(config.GetStringValue("agent.logger.level"));
                }
            };
        }

        /// <summary>
        /// Re-configures the log level for this instance with the supplied <paramref name="logLevel"/> name.
        /// </summary>
        public static void ReconfigureLogLevelAndReload(string logLevel)
        {
            ReconfigureLogLevelAndReload(ParseLogLevel(logLevel));
        }

        /// <summary>
        /// Re-configures the log level for this instance with the supplied <paramref name="logLevel"/>.
        /// </summary>
        public static void ReconfigureLogLevelAndReload(LoggingLevel logLevel)
        {
            LogLevel nLogLevel;
            switch (logLevel)
            {
                case LoggingLevel.LoggingDisabled:
                    nLogLevel = LogLevel.Off;
                    break;
                case LoggingLevel.Error:
                    nLogLevel = LogLevel.Error;
                    break;
                case LoggingLevel.Warning:
                    nLogLevel = LogLevel.Warn;
                    break;
                case LoggingLevel.Info:
                    nLogLevel = LogLevel.Info;
                    break;
                case LoggingLevel.Debug:
                    nLogLevel = LogLevel.Debug;
                    break;
                case LoggingLevel.Verbose:
                    nLogLevel = LogLevel.Trace;
                    break;
                default:
                    nLogLevel = LogLevel.Warn;
                    break;
            }

            var localLogger = LogFactory.GetLogger("NLogManager");
            localLogger.Info($"Applying new log level '{logLevel}'.");

            // GlobalThreshold caps every rule, so rules enabling Trace through Fatal still obey
            // this level.
            LogFactory.GlobalThreshold = nLogLevel;

            localLogger.Info($"Log level is now at '{logLevel}'.");
        }

        #endregion


        /// <summary>
        /// A method used only by unit tests for controlling the logging configuration for tests.
        /// </summary>
        public static void ConfigureForTesting(LoggingConfiguration configuration)
        {
            LogFactory.Configuration = configuration;
        }


        #region Helper methods

        /// <summary>
        /// The NLog level named by a log level setting ("trace" to "fatal", "off"); "disabled", the
        /// server's name for off, is off too, and a missing or unknown setting is Warn.
        /// </summary>
        public static LogLevel GetLogLevelFromSetting(string setting)
        {
            if (string.Equals(setting, "disabled", StringComparison.OrdinalIgnoreCase))
            {
                return LogLevel.Off;
            }

            try
            {
                return LogLevel.FromString(setting);
            }
            catch (ArgumentException)
            {
                return LogLevel.Warn;
            }
        }

        /// <summary>
        /// Parses the log level received from the TeamServer Assess response.
        /// </summary>
        /// <param name="name">The name of the log level received from the TeamServer.</param>
        private static LoggingLevel ParseLogLevel(string name)
        {
            // Duplicates Logging.ParseLogLevel; the two maps must be kept in step.
            var value = name.ToLower();

            switch (value)
            {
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
                case "fatal": // we don't currently have a 'fatal' level, treat it like an error but it's not recommended...
                    return LoggingLevel.Error;
                case "disabled": // this is the value that the TeamServer currently sets for 'DISABLED'...
                    return LoggingLevel.LoggingDisabled;
                case "off":
                    return LoggingLevel.LoggingDisabled;
                default: // something was supplied, but unknown, so warn...
                    return LoggingLevel.Warning;
            }
        }

        private static void ApplyTelrarioConfigurationConventions(
            LoggingConfiguration configuration,
            string logSource,
            string logDirectory)
        {
            // The extra variables are carefully mirroring the existing version(s) of the Java agent, with some small modifications...
            configuration.Variables["telrarioLogFileSuffix"] = $"${{processid}}_{StartupTime:yyyy_MM_dd_HHmmssfff}";
            // Values are fixed text, so layout markup in logSource or logDirectory would not be
            // rendered by rules reading FixedText.
            configuration.Variables["telrarioLogSource"] = logSource;
            configuration.Variables["telrarioLogDirectory"] = logDirectory;
        }

        private static void ApplyRuleConventions(LoggingRule rule)
        {
            // Default all logging things to accepted...
            rule.DefaultFilterResult = FilterResult.Log;

            // Add our custom filters to suppress spammy messages that we've seen
            // enough to understand that we don't must them everywhere...
            rule.Filters.Add(new RepeatedMessageFilter());
        }

        #endregion
    }
}
