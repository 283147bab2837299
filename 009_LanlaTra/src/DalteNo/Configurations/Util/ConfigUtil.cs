using DalteNo.TeamServerMessages.Protect.Syslog;
namespace DalteNo.Configurations.Util
{
    using System;

    using DalteNo.CommonConfig;
    using DalteNo.TeamServerMessages;
    using DalteNo.TeamServerMessages.Protect;
    using Enums;
    using StackTraceConfiguration = DalteNo.Configurations.Enums.StackTraceConfiguration;
    using Logs;

    /// <summary>
    /// Utilities class for parsing settings.
    /// </summary>
    public static class ConfigUtil
    {
        /// <summary> 
        /// Used to default the value in case of failed parse. 
        /// </summary>
        /// <param name="setting">The value to be parsed into a Enumerator</param>
        /// <returns></returns>
        public static ServerEnvironment ParseServerEnvironment(string setting)
        {
            if (!string.IsNullOrEmpty(setting))
            {
                ServerEnvironment env;
                // Parsing is case-insensitive; anything unrecognized falls through to DEFAULT, so
                // a typo is silently accepted.
                if (EnumHelpers.TryParse<ServerEnvironment>(setting, true, out env))
                {
                    return env;
                }
            }

            return ServerEnvironment.DEFAULT;
        }

        /// <summary>
        /// Used to default the value in case of failed parse.
        /// </summary>
        /// <param name="setting">The value to be parsed into a StackTraceConfiguration</param>
        /// <returns></returns>
        public static StackTraceConfiguration ParseStackTraceConfig(string setting)
        {
            if (!string.IsNullOrEmpty(setting))
            {
                StackTraceConfiguration stackTrace;
                if (EnumHelpers.TryParse<StackTraceConfiguration>(setting, true, out stackTrace))
                {
                    return stackTrace;
                }
            }

            // A missing or unknown value means All, so stack traces are captured unless "None" is
            // set explicitly.
            return StackTraceConfiguration.All;
        }

        /// <summary>
        /// Unknown or empty values fall back to Unencrypted rather than raising an error.
        /// </summary>
        public static SyslogConnectionType ParseSyslogConnectionType(string setting)
        {
            if (!string.IsNullOrEmpty(setting))
            {
                SyslogConnectionType synslogConnection;
                if (EnumHelpers.TryParse<SyslogConnectionType>(setting, true, out synslogConnection))
                {
                    return synslogConnection;
                }
            }

            return SyslogConnectionType.Unencrypted;
        }
        
        /// <summary>
        /// Returns the SyslogSeverity for the incoming value as parsed using 
        /// the enum. If the parse fails, it returns the passed in default 
        /// severity if available, otherwise it will return Alert
        /// </summary>
        /// <param name="setting">The string used to get the severity</param>
        /// <param name="defaultSeverity">optional severity to be used when not available</param>
        /// <returns></returns>
        public static SyslogSeverity ParseSyslogSeverity(string setting, SyslogSeverity? defaultSeverity = null)
        {
            if (!string.IsNullOrEmpty(setting))
            {
                SyslogSeverity severityLevel;
                if (EnumHelpers.TryParse<SyslogSeverity>(setting, true, out severityLevel))
                {
                    return severityLevel;
                }
            }

            // The caller's default takes precedence over Alert only when the setting is missing or
            // unparseable.
            if (defaultSeverity.HasValue)
            {
                return defaultSeverity.Value;
            }
                
            return SyslogSeverity.Alert;
        }

        /// <summary> 
        /// Used to default the value in case of failed 
        /// parse. 
        /// </summary>
        /// <param name="setting">
        /// The attack incoming text from the configuration
        /// </param>
        /// <param name="defaultValue">
        /// Optional param to set the default parse value to MONITORING
        /// </param>
        public static ProtectionMode ParseProtectionMode(string setting, ProtectionMode defaultValue = ProtectionMode.MONITORING)
        {
            var protectLevel = defaultValue;

            if (string.IsNullOrEmpty(setting))
            {
                return protectLevel;
            }

            ProtectionMode parsedMode;
            // Enum names are tried first; the lowercase aliases below only apply when no enum name
            // matches.
            if (EnumHelpers.TryParse<ProtectionMode>(setting, true, out parsedMode))
            {
                return parsedMode;
            }

            // Short aliases map configuration spellings like "monitor" or "block" onto enum
            // members whose names differ.
            if (setting.Equals("monitor", StringComparison.OrdinalIgnoreCase))
            {
                return ProtectionMode.MONITORING;
            }
            
            if (setting.Equals("block", StringComparison.OrdinalIgnoreCase))
            {
                return ProtectionMode.BLOCKING;
            }

            if (setting.Equals("block_at_perimeter", StringComparison.OrdinalIgnoreCase))
            {
                return ProtectionMode.BLOCK_AT_PERIMETER;
            }

            if (setting.Equals("off", StringComparison.OrdinalIgnoreCase))
            {
                return ProtectionMode.OFF;
            }

            // Only this path logs; an empty setting returns the default without logging.
            Logging.LogError(() => string.Format("Did not recognize value for Protect rule mode: {0}.  Using default setting {1}", setting, protectLevel));
            return protectLevel;
        }

        /// <summary>
        /// Parse Log level for the Passed string
        /// </summary>
        /// <param name="setting">string for the log level</param>
        /// <returns></returns>
        public static LogLevel ParseLogLevel(string setting)
        {
            if (!string.IsNullOrEmpty(setting))
            {
                LogLevel logLevel;
                if (EnumHelpers.TryParse<LogLevel>(setting, true, out logLevel))
                {
                    return logLevel;
                }
            }

            // Reached for null too, but string.Compare treats null as less than any string, so
            // null falls through to WARN.
            if (string.Compare(setting, "OFF", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return LogLevel.DISABLED;
            }

            // "ALL" is an alias for the most verbose level, TRACE.
            if (string.Compare(setting, "ALL", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return LogLevel.TRACE;
            }

            // Missing or unrecognized levels default to WARN.
            return LogLevel.WARN;
        }

        /// <summary>
        /// Determines whether stack traces should be captured based on the value of "assess.stacktraces" config.
        /// </summary>
        /// <param name="config">The config.</param>
        public static bool ShouldCaptureStackTraces(IConfig config)
        {
            var stackTraceConfigString = config.GetStringValue("assess.stacktraces");
            var stackTraceConfig = ConfigUtil.ParseStackTraceConfig(stackTraceConfigString);

            // Anything other than None, including an absent key, enables capture.
            return stackTraceConfig != StackTraceConfiguration.None;
        }
    }
}
