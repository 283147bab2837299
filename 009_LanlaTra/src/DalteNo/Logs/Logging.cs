/*
 * Provides one process-wide NLog logger named "Global" with wrappers for each level, converts
 * level names and team-server levels to LoggingLevel, and writes separate entries to the Windows
 * event log. Initialize applies the level and the file settings, then records the level. It
 * watches the configuration only when one is given. The wrappers come in three groups:
 * generator-based, format-string, and DEBUG-only copies of both. All of them write through the
 * same static logger, so they share whatever configuration Initialize last applied.
 */
using System;
using System.Diagnostics;

using DalteNo.Configurations;
using DalteNo.Interop;
using DalteNo.TeamServerMessages;

using NLog;
using NLog.Config;

namespace DalteNo.Logs
{
    public static class Logging
    {
        /// <summary>
        /// Created once when the class is initialized, so every wrapper and every caller of
        /// GlobalLogger writes through this same instance.
        /// </summary>
        private static readonly NLog.ILogger s_globalLogger = NLogManager.CreateLogger("Global");

        public static NLog.ILogger GlobalLogger => s_globalLogger;

        /// <summary>
        /// Written only by the LogLevel setter, which only Initialize calls; it stays at the enum
        /// default until Initialize runs.
        /// </summary>
        private static LoggingLevel _logLevel;

        [Obsolete("LogLevels should be sourced from IConfiguration.")]
        public static LoggingLevel LogLevel
        {
            get => _logLevel;
            private set => _logLevel = value;
        }

        /// <summary>
        /// Matching ignores case, because the name is lowercased first; for example "FATAL" becomes
        /// "fatal" and returns Error. Any name not listed, including an empty string, falls back to
        /// Warning. A null name throws NullReferenceException at ToLower.
        /// </summary>
        public static LoggingLevel ParseLogLevel(string name)
        {
            switch (name.ToLower())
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

                // Fatal has no LoggingLevel of its own, so it shares Error.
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

        /// <summary>
        /// Maps each team-server level one to one, and any other enum value falls back to Warning,
        /// the same fallback ParseLogLevel uses.
        /// </summary>
        public static LoggingLevel ConvertLogLevel(DalteNo.TeamServerMessages.LogLevel level)
        {
            switch ( level )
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
        /// Initialize this logger to output log events that occur *after* this method is called.
        /// </summary>
        /// <param name="logSource">the log file name to use to store log messages</param>
        /// <param name="logLevel">the level to configure the loggers with</param>
        /// <param name="logDirectory">the root to use to initialize the log directory structure</param>
        /// <param name="config">if not null, monitored for log level changes</param>
        public static void Initialize(string logSource, LoggingLevel logLevel,
                                      string logDirectory, DalteNo.Configurations.IConfiguration config)
        {
            // The level is applied before the file and directory settings. LogLevel is set only
            // after both calls return, so if either one throws, the property keeps its previous
            // value.
            NLogManager.ReconfigureLogLevelAndReload(logLevel);
            NLogManager.ConfigureAndReload(logSource, logDirectory);
            LogLevel = logLevel;

            // A null configuration skips monitoring, so the level stays at the value passed in.
            if (config != null)
                NLogManager.MonitorForLevelChanges(config);

        }

        /// <summary>
        /// Writes straight to the Windows Application event log, bypassing NLog. Verbose, Debug and
        /// Info all become Information entries, while Warning and Error keep their own types.
        /// LoggingDisabled reaches the default branch, so it still writes an Information entry.
        /// </summary>
        public static void LogEvent(LoggingLevel logLevel, string eventMessage)
        {
            EventLogEntryType entryType = EventLogEntryType.Information;
            switch (logLevel)
            {
                case LoggingLevel.Verbose:
                    entryType = EventLogEntryType.Information;
                    break;
                case LoggingLevel.Debug:                     
                        entryType = EventLogEntryType.Information; 
                    break;
                case LoggingLevel.Info:                     
                        entryType = EventLogEntryType.Information; 
                    break;
                case LoggingLevel.Warning:                     
                        entryType = EventLogEntryType.Warning; 
                    break;
                case LoggingLevel.Error:
                    entryType = EventLogEntryType.Error;
                    break;
                default:
                    entryType = EventLogEntryType.Information;
                    break;
            }
            // Registering the source needs rights the process may lack. A failure here is
            // swallowed, and the write below is still attempted.
            try
            {
                if (!EventLog.SourceExists("TelrarioSvc"))
                {
                    EventLog.CreateEventSource("TelrarioSvc", "Application");
                }
            }
            catch (Exception)
            {
                //we don't care, context might not have permission for this
            }
            // If the source was never registered or the process lacks permission, the write fails
            // silently, so an event message can be lost without any sign.
            try
            {
                EventLog.WriteEntry("TelrarioSvc", eventMessage, entryType);
            }
            catch (Exception)
            {
                //we don't care, context might not have permission for this
            }
        }

        #region logging wrapper methods

        //wrappers that use the global logger
        public static void LogVerbose(LogMessageGenerator msgFunc)
        {
            s_globalLogger.Trace(msgFunc);
        }
        public static void LogDebug(LogMessageGenerator msgFunc)
        {
            s_globalLogger.Debug(msgFunc);    
        }
        public static void LogInfo(LogMessageGenerator msgFunc)
        {
            s_globalLogger.Info(msgFunc);    
        }
        public static void LogWarning(LogMessageGenerator msgFunc)
        {
            s_globalLogger.Warn(msgFunc);    
        }
        public static void LogError(LogMessageGenerator msgFunc)
        {
            s_globalLogger.Error(msgFunc);   
        }
        public static void LogAlways(LogMessageGenerator msgFunc)
        {
            // Always is called on the NLog logger, and unlike the other generator wrappers it has
            // no format-string twin.
            s_globalLogger.Always(msgFunc);
        }



        /// <summary>
        /// Arguments are passed to NLog unformatted, so formatting happens only if the level is
        /// enabled.
        /// </summary>
        public static void LogVerbose(string logMessageFormat, params object[] args)
        {
            s_globalLogger.Trace(logMessageFormat, args);
        }
        public static void LogDebug(string logMessageFormat, params object[] args)
        {
            s_globalLogger.Debug(logMessageFormat, args);
        }
        public static void LogInfo(string logMessageFormat, params object[] args)
        {
            s_globalLogger.Info(logMessageFormat, args);
        }
        public static void LogWarning(string logMessageFormat, params object[] args)
        {
            s_globalLogger.Warn(logMessageFormat, args);
        }
        public static void LogError(string logMessageFormat, params object[] args)
        {
            s_globalLogger.Error(logMessageFormat, args);
        }


        /// <summary>
        /// Because of Conditional("DEBUG"), calls to this and the other DebugLog methods are
        /// dropped at compile time where DEBUG is not defined, and their arguments are not
        /// evaluated either.
        /// </summary>
        [Conditional("DEBUG")]
        public static void DebugLogVerbose(LogMessageGenerator msgFunc)
        {
            s_globalLogger.Trace(msgFunc);
        }
        [Conditional("DEBUG")]
        public static void DebugLogDebug(LogMessageGenerator msgFunc)
        {
            s_globalLogger.Debug(msgFunc);   
        }
        [Conditional("DEBUG")]
        public static void DebugLogInfo(LogMessageGenerator msgFunc)
        {
            s_globalLogger.Info(msgFunc);
        }
        [Conditional("DEBUG")]
        public static void DebugLogWarning(LogMessageGenerator msgFunc)
        {
            s_globalLogger.Warn(msgFunc);    
        }
        [Conditional("DEBUG")]
        public static void DebugLogError(LogMessageGenerator msgFunc)
        {
            s_globalLogger.Error(msgFunc);   
        }

        [Conditional("DEBUG")]
        public static void DebugLogVerbose(string logMessageFormat, params object[] args)
        {
            s_globalLogger.Trace(logMessageFormat, args);
        }
        [Conditional("DEBUG")]
        public static void DebugLogDebug(string logMessageFormat, params object[] args)
        {
            s_globalLogger.Debug(logMessageFormat, args);
        }
        [Conditional("DEBUG")]
        public static void DebugLogInfo(string logMessageFormat, params object[] args)
        {
            s_globalLogger.Info(logMessageFormat, args);
        }
        [Conditional("DEBUG")]
        public static void DebugLogWarning(string logMessageFormat, params object[] args)
        {
            s_globalLogger.Warn(logMessageFormat, args);
        }
        [Conditional("DEBUG")]
        public static void DebugLogError(string logMessageFormat, params object[] args)
        {
            s_globalLogger.Error(logMessageFormat, args);
        }
        #endregion
    }
}
