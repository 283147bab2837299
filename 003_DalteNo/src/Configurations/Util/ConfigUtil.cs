/*
 * Turns raw string settings into enum values using a case-insensitive parse, and falls back to a
 * fixed default when the text is null, empty or unrecognized. ParseProtectionMode and
 * ParseLogLevel also accept older spellings, which are checked only after the normal parse fails.
 * ShouldCaptureStackTraces reads "assess.stacktraces" from an IConfig and sends it through
 * ParseStackTraceConfig, so both share the same defaulting.
 */
using System;
using DalteNo.Configurations.Enums;
using DalteNo.CommonConfig;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Protect;

namespace DalteNo.Configurations.Util
{
    public static class ConfigUtil
    {
        public static ServerEnvironment ParseServerEnvironment(string setting)
        {
            ServerEnvironment environment;

            // Null or empty text skips parsing and goes straight to DEFAULT.
            if (!string.IsNullOrEmpty(setting)
                && Enums.EnumHelpers.TryParse(setting, true, out environment))
            {
                return environment;
            }
            
            return ServerEnvironment.DEFAULT;
        }

        public static StackTraceConfiguration ParseStackTraceConfig(string setting)
        {
            StackTraceConfiguration config;
            if (!string.IsNullOrEmpty(setting)
                && Enums.EnumHelpers.TryParse(setting, true, out config))
            {
                return config;
            }

            // An unset or unrecognized value means All. Because of this, ShouldCaptureStackTraces
            // treats a missing key as enabled.
            return StackTraceConfiguration.All;
        }
        
        public static SyslogConnectionType ParseSyslogConnectionType(string setting)
        {
            SyslogConnectionType config;
            if (!string.IsNullOrEmpty(setting)
                && Enums.EnumHelpers.TryParse(setting, true, out config))
            {
                return config;
            }

            return SyslogConnectionType.Unencrypted;
        }

        public static SyslogSeverity ParseSyslogSeverity(string setting, SyslogSeverity? defaultSeverity = null)
        {
            SyslogSeverity severity;

            if (!string.IsNullOrEmpty(setting)
                && Enums.EnumHelpers.TryParse(setting, true, out severity))
            {
                return severity;
            }

            // The caller's default replaces Alert only when parsing fails. For example, ("bogus",
            // X) returns X, while (null) with no default returns Alert.
            if (defaultSeverity != null)
            {
                return (SyslogSeverity)defaultSeverity;
            }

            return SyslogSeverity.Alert;
        }

        /// <summary>
        /// Parse the protection mode from a string. This allows for legacy legal values such as
        /// "monitor" or "block" which used to be written to JSON.
        /// </summary>
        /// <param name="setting">setting value we are trying to convert</param>
        /// <param name="defaultValue">if we can't parse return this value</param>
        /// <returns>parsed value or default</returns>
        public static ProtectionMode ParseProtectionMode(string setting, ProtectionMode defaultValue = ProtectionMode.MONITORING)
        {
            if (string.IsNullOrEmpty(setting))
            {
                return defaultValue;
            }

            ProtectionMode mode;
            // Enum names are tried first; the legacy aliases below are reached only when this
            // parse fails.
            if (Enums.EnumHelpers.TryParse(setting, true, out mode))
            {
                return mode;
            }

            // Legacy option 'monitor'
            if (setting.Equals("monitor", StringComparison.OrdinalIgnoreCase))
            {
                return ProtectionMode.MONITORING;
            }

            // Legacy option 'block'
            if (setting.Equals("block", StringComparison.OrdinalIgnoreCase))
            {
                return ProtectionMode.BLOCKING;
            }

            // Legacy option 'block_at_perimeter'
            if (setting.Equals("block_at_perimeter", StringComparison.OrdinalIgnoreCase))
            {
                return ProtectionMode.BLOCK_AT_PERIMETER;
            }

            if (setting.Equals("off", StringComparison.OrdinalIgnoreCase))
            {
                return ProtectionMode.OFF;
            }

            // This runs only for non-empty text that matches nothing. Empty text returned the
            // default earlier without logging.
            Logging.LogError(() => $"Did not recognize value for Protect rule mode: {setting}.  Using default setting {defaultValue}");

            return defaultValue;
        }

        public static LogLevel ParseLogLevel(string setting)
        {
            LogLevel levelSetting;
            if (!string.IsNullOrEmpty(setting)
                && Enums.EnumHelpers.TryParse(setting, true, out levelSetting))
            {
                return levelSetting;
            }

            // The setting may be null here. string.Compare then returns nonzero, so null passes
            // both alias checks and ends at WARN. "OFF" maps to DISABLED and "ALL" maps to TRACE.
            if (string.Compare(setting, "OFF", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return LogLevel.DISABLED;
            }

            if (string.Compare(setting, "ALL", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return LogLevel.TRACE;
            }

            return LogLevel.WARN;
        }

        public static bool ShouldCaptureStackTraces(IConfig config)
        {
            // Returns true unless the value parses to None. A missing or unparseable value becomes
            // All and so gives true.
            return ParseStackTraceConfig(
                config.GetStringValue("assess.stacktraces", null, null)
                ) != StackTraceConfiguration.None;
        }
    }
}
