using System;
using System.Diagnostics;

using DalteNo.Configurations;
using DalteNo.TeamServerMessages;

using NLog;


namespace DalteNo.Logs
{
    /// <summary>
    /// Global, statically available API for event logging. It takes care of
    /// static logger initialization and <see cref="LoggingLevel"/> determination.
    /// </summary>
    public static class Logging
    {
        /// <summary>
        /// Gets the current logging level.
        /// </summary>
        [Obsolete("LogLevels should be sourced from IConfiguration.")]
        public static LoggingLevel LogLevel { get; private set; }

        /// <summary>
        /// Parses the log level received from the TeamServer Assess response.
        /// Will default to <see cref="LoggingLevel.Warning"/> for unrecognized logging levels.
        /// </summary>
        /// <param name="name">The name of the log level received from the TeamServer.</param>
        /// <returns>A <see cref="LoggingLevel"/> matching the source name, else <see cref="LoggingLevel.Warning"/>.</returns>
        public static LoggingLevel ParseLogLevel(string name)
        {
            // Throws if name is null; callers must supply a value. Matching is case-insensitive,
            // so "WARN" and "warn" map alike.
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
                // NLog's Fatal has no counterpart here, so it collapses to Error; a config asking
                // for "fatal" will also admit Error-level messages.
                case "fatal": // we don't currently have a 'fatal' level, treat it like an error but it's not recommended...
                    return LoggingLevel.Error;
                // Both "disabled" and "off" turn logging fully off, which maps to NLog's Off
                // threshold.
                case "disabled": // this is the value that the TeamServer currently sets for 'DISABLED'...
                    return LoggingLevel.LoggingDisabled;
                case "off":
                    return LoggingLevel.LoggingDisabled;
                // Unknown names fall back to Warning rather than throwing, so a typo in config
                // leaves logging at a moderate level instead of failing startup.
                default: // something was supplied, but unknown, so warn...
                    return LoggingLevel.Warning;
            }
        }

        /// <summary>
        /// Converts loglevel from teamserver <see cref="LogLevel"/> to <see cref="LoggingLevel"/>
        /// </summary>
        /// <param name="level"><see cref="LogLevel"/> log level from teamserver.</param>
        /// <returns><see cref="LoggingLevel"/> converted.</returns>
        public static LoggingLevel ConvertLogLevel(DalteNo.TeamServerMessages.LogLevel level)
        {
            // Any enum value not listed, including one added later on the server side, falls back
            // to Warning.
            switch (level)
            {
                case DalteNo.TeamServerMessages.LogLevel.DEBUG:
                    return LoggingLevel.Debug;
                case DalteNo.TeamServerMessages.LogLevel.DISABLED:
                    return LoggingLevel.LoggingDisabled;
                case DalteNo.TeamServerMessages.LogLevel.ERROR:
                    return LoggingLevel.Error;
                case DalteNo.TeamServerMessages.LogLevel.INFO:
                    return LoggingLevel.Info;
                case DalteNo.TeamServerMessages.LogLevel.TRACE:
                    return LoggingLevel.Verbose;
                case DalteNo.TeamServerMessages.LogLevel.WARN:
                    return LoggingLevel.Warning;
                default:
                    return LoggingLevel.Warning;
            }
        }

        /// <summary>
        /// Global logger instance.
        /// </summary>
        public static ILogger GlobalLogger { get; } = NLogManager.CreateLogger("Global");


        /// <summary>
        /// Initializes the logging providers and calibrates the <see cref="LogLevel"/>
        /// and sets the initial value based on the values supplied.
        /// </summary>
        public static void Initialize(string logSource, LoggingLevel logLevel, string logDirectory, IConfiguration config)
        {
            // The threshold is set before the file targets are configured, so the buffered replay
            // that ConfigureAndReload triggers is filtered at the new level.
            NLogManager.ReconfigureLogLevelAndReload(logLevel);
            // Replaces the whole NLog configuration and replays anything buffered since
            // ConfigureMemoryBufferingAndReload.
            NLogManager.ConfigureAndReload(logSource, logDirectory);
            // Kept only for the obsolete LogLevel property; later config-driven level changes do
            // not update it.
            LogLevel = logLevel;

            // With a null config the level stays fixed for the process lifetime.
            if (config != null)
            {
                NLogManager.MonitorForLevelChanges(config);
            }
        }

        /// <summary>
        /// Performs no operation.
        /// </summary>
        /// <param name="logLevel">The log level the message pertains to.</param>
        /// <param name="eventMessage">The log message to send with the event.</param>
        public static void LogEvent(LoggingLevel logLevel, string eventMessage)
        {
        }

        #region Non-debug events

        /// <summary>
        /// Logs a TRACE message to the global logfile.
        /// </summary>
        /// <param name="msgFunc">The func to call back with the logging message.</param>
        public static void LogVerbose(LogMessageGenerator msgFunc)
        {
            // The generator is only invoked if Trace is enabled, so message formatting costs
            // nothing when the level is filtered out.
            GlobalLogger.Trace(msgFunc);
        }

        /// <summary>
        /// Logs a DEBUG message to the global logfile.
        /// </summary>
        /// <param name="msgFunc">The func to call back with the logging message.</param>
        public static void LogDebug(LogMessageGenerator msgFunc)
        {
            GlobalLogger.Debug(msgFunc);
        }

        /// <summary>
        /// Logs a INFO message to the global logfile.
        /// </summary>
        /// <param name="msgFunc">The func to call back with the logging message.</param>
        public static void LogInfo(LogMessageGenerator msgFunc)
        {
            GlobalLogger.Info(msgFunc);
        }

        /// <summary>
        /// Logs a WARN message to the global logfile.
        /// </summary>
        /// <param name="msgFunc">The func to call back with the logging message.</param>
        public static void LogWarning(LogMessageGenerator msgFunc)
        {
            GlobalLogger.Warn(msgFunc);
        }

        /// <summary>
        /// Logs an ERROR message to the global logfile.
        /// </summary>
        /// <param name="msgFunc">The func to call back with the logging message.</param>
        public static void LogError(LogMessageGenerator msgFunc)
        {
            GlobalLogger.Error(msgFunc);
        }

        /// <summary>
        /// Logs an ALWAYS message to the global logfile.
        /// </summary>
        /// <param name="msgFunc">The func to call back with the logging message.</param>
        public static void LogAlways(LogMessageGenerator msgFunc)
        {
            // Always is not a standard NLog level method here; it comes from an extension not
            // shown in this file.
            GlobalLogger.Always(msgFunc);
        }


        /// <summary>
        /// Logs a TRACE message.
        /// </summary>
        /// <param name="logMessageFormat">Standard NLog format string for log messages.</param>
        /// <param name="args">Arguments appropriate for the format string.</param>
        public static void LogVerbose(string logMessageFormat, params object[] args)
        {
            // Format strings follow NLog message templates, so named holes like {Name} bind
            // positionally to args.
            GlobalLogger.Trace(logMessageFormat, args);
        }

        /// <summary>
        /// Logs a DEBUG message.
        /// </summary>
        /// <param name="logMessageFormat">Standard NLog format string for log messages.</param>
        /// <param name="args">Arguments appropriate for the format string.</param>
        public static void LogDebug(string logMessageFormat, params object[] args)
        {
            GlobalLogger.Debug(logMessageFormat, args);
        }

        /// <summary>
        /// Logs a INFO message.
        /// </summary>
        /// <param name="logMessageFormat">Standard NLog format string for log messages.</param>
        /// <param name="args">Arguments appropriate for the format string.</param>
        public static void LogInfo(string logMessageFormat, params object[] args)
        {
            GlobalLogger.Info(logMessageFormat, args);
        }

        /// <summary>
        /// Logs a WARN message.
        /// </summary>
        /// <param name="logMessageFormat">Standard NLog format string for log messages.</param>
        /// <param name="args">Arguments appropriate for the format string.</param>
        public static void LogWarning(string logMessageFormat, params object[] args)
        {
            GlobalLogger.Warn(logMessageFormat, args);
        }

        /// <summary>
        /// Logs an ERROR message.
        /// </summary>
        /// <param name="logMessageFormat">Standard NLog format string for log messages.</param>
        /// <param name="args">Arguments appropriate for the format string.</param>
        public static void LogError(string logMessageFormat, params object[] args)
        {
            GlobalLogger.Error(logMessageFormat, args);
        }

        #endregion


        #region Debug events (methods will be removed from release builds)

        /// <summary>
        /// Logs a TRACE message only in DEBUG mode.
        /// </summary>
        /// <param name="msgFunc">The func to callback with the logging message.</param>
        [Conditional("DEBUG")]
        public static void DebugLogVerbose(LogMessageGenerator msgFunc)
        {
            // The Conditional attribute strips every call site, including argument evaluation,
            // when DEBUG is not defined.
            GlobalLogger.Trace(msgFunc);
        }

        /// <summary>
        /// Logs a DEBUG message only in DEBUG mode.
        /// </summary>
        /// <param name="msgFunc">The func to callback with the logging message.</param>
        [Conditional("DEBUG")]
        public static void DebugLogDebug(LogMessageGenerator msgFunc)
        {
            GlobalLogger.Debug(msgFunc);
        }

        /// <summary>
        /// Logs a INFO message only in DEBUG mode.
        /// </summary>
        /// <param name="msgFunc">The func to callback with the logging message.</param>
        [Conditional("DEBUG")]
        public static void DebugLogInfo(LogMessageGenerator msgFunc)
        {
            GlobalLogger.Info(msgFunc);
        }

        /// <summary>
        /// Logs a WARN message only in DEBUG mode.
        /// </summary>
        /// <param name="msgFunc">The func to callback with the logging message.</param>
        [Conditional("DEBUG")]
        public static void DebugLogWarning(LogMessageGenerator msgFunc)
        {
            GlobalLogger.Warn(msgFunc);
        }

        /// <summary>
        /// Logs an ERROR message only in DEBUG mode.
        /// </summary>
        /// <param name="msgFunc">The func to callback with the logging message.</param>
        [Conditional("DEBUG")]
        public static void DebugLogError(LogMessageGenerator msgFunc)
        {
            GlobalLogger.Error(msgFunc);
        }


        /// <summary>
        /// Logs a TRACE message only in DEBUG mode.
        /// </summary>
        /// <param name="logMessageFormat">Standard NLog format string for log messages.</param>
        /// <param name="args">Arguments appropriate for the format string.</param>
        [Conditional("DEBUG")]
        public static void DebugLogVerbose(string logMessageFormat, params object[] args)
        {
            // As with the callback overloads, the args array is never built in non-DEBUG builds.
            GlobalLogger.Trace(logMessageFormat, args);
        }

        /// <summary>
        /// Logs a DEBUG message only in DEBUG mode.
        /// </summary>
        /// <param name="logMessageFormat">Standard NLog format string for log messages.</param>
        /// <param name="args">Arguments appropriate for the format string.</param>
        [Conditional("DEBUG")]
        public static void DebugLogDebug(string logMessageFormat, params object[] args)
        {
            GlobalLogger.Debug(logMessageFormat, args);
        }

        /// <summary>
        /// Logs a INFO message only in DEBUG mode.
        /// </summary>
        /// <param name="logMessageFormat">Standard NLog format string for log messages.</param>
        /// <param name="args">Arguments appropriate for the format string.</param>
        [Conditional("DEBUG")]
        public static void DebugLogInfo(string logMessageFormat, params object[] args)
        {
            GlobalLogger.Info(logMessageFormat, args);
        }

        /// <summary>
        /// Logs a WARN message only in DEBUG mode.
        /// </summary>
        /// <param name="logMessageFormat">Standard NLog format string for log messages.</param>
        /// <param name="args">Arguments appropriate for the format string.</param>
        [Conditional("DEBUG")]
        public static void DebugLogWarning(string logMessageFormat, params object[] args)
        {
            GlobalLogger.Warn(logMessageFormat, args);
        }

        /// <summary>
        /// Logs a ERROR message only in DEBUG mode.
        /// </summary>
        /// <param name="logMessageFormat">Standard NLog format string for log messages.</param>
        /// <param name="args">Arguments appropriate for the format string.</param>
        [Conditional("DEBUG")]
        public static void DebugLogError(string logMessageFormat, params object[] args)
        {
            GlobalLogger.Error(logMessageFormat, args);
        }

        #endregion
    }
}
