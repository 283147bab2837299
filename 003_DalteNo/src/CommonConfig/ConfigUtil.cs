/*
 * Turns raw configuration strings into enum values, falling back to a fixed default whenever the
 * text is null, empty or unrecognized. Each parser upper-cases its input and tries
 * EnumHelpers.TryParse first. ParseProtectionMode and ParseLogLevel then also accept a few older
 * spellings, compared case-insensitively. The parsers share no state, so they can be called in any
 * order.
 */
using System;
using System.Linq;
using DalteNo.Utilities;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.CommonConfig;
using DalteNo.TeamServerMessages.Protect.Syslog;

namespace DalteNo.CommonConfig
{
    public static class ConfigUtil
    {
        /// <summary>
        /// Input is upper-cased before the enum parse, so mixed-case text is tried in upper case.
        /// Null, empty or unparsed text gives ServerEnvironment.DEFAULT. The three parsers that
        /// follow use the same pattern with their own defaults.
        /// </summary>
        public static ServerEnvironment ParseServerEnvironment(string setting)
        {
            if (!string.IsNullOrEmpty(setting) && EnumHelpers.TryParse(setting.ToUpper(), out ServerEnvironment serverEnv))
            {
                return serverEnv;
            }
            return ServerEnvironment.DEFAULT;
        }

        public static StackTraceConfiguration ParseStackTraceConfig(string setting)
        {
            if (!string.IsNullOrEmpty(setting) && EnumHelpers.TryParse(setting.ToUpper(), out StackTraceConfiguration stackTraceConfig))
            {
                return stackTraceConfig;
            }
            return StackTraceConfiguration.Full;
        }

        public static SyslogConnectionType ParseSyslogConnectionType(string setting)
        {
            if (!string.IsNullOrEmpty(setting) && EnumHelpers.TryParse(setting.ToUpper(), out SyslogConnectionType connectionType))
            {
                return connectionType;
            }
            return SyslogConnectionType.Unencrypted;
        }

        public static SyslogSeverity ParseSyslogSeverity(string setting)
        {
            if (!string.IsNullOrEmpty(setting) && EnumHelpers.TryParse(setting.ToUpper(), out SyslogSeverity severity))
            {
                return severity;
            }
            return SyslogSeverity.Alert;
        }

        public static ProtectionMode ParseProtectionMode(string setting)
        {
            // Empty input returns MONITORING without logging. Only non-empty text that matches
            // nothing is logged further down.
            if (string.IsNullOrEmpty(setting))
            {
                return ProtectionMode.MONITORING;
            }

            // Try parsing the name (e.g. 'BLOCKING') as the norm, with a couple fallbacks for various historical usages.

            if (EnumHelpers.TryParse(setting.ToUpper(), out ProtectionMode action))
            {
                return action;
            }
            else if (setting.Equals("monitor", StringComparison.OrdinalIgnoreCase))
            {
                // These aliases compare the raw, not upper-cased, text ignoring case, so "Block"
                // and "BLOCK" both give BLOCKING.
                return ProtectionMode.MONITORING;
            }
            else if (setting.Equals("block", StringComparison.OrdinalIgnoreCase))
            {
                return ProtectionMode.BLOCKING;
            }
            else if (setting.Equals("block_at_perimeter", StringComparison.OrdinalIgnoreCase))
            {
                return ProtectionMode.BLOCK_AT_PERIMETER;
            }
            else if (setting.Equals("off", StringComparison.OrdinalIgnoreCase))
            {
                return ProtectionMode.OFF;
            }
            // Reached only by non-empty text that fails both the enum parse and every alias. It is
            // logged, then gets the same MONITORING result as empty input.
            Logging.LogError("Did not recognize value for Protect rule mode:" + setting);
            return ProtectionMode.MONITORING;   // Default to Monitoring.
        }

        public static LogLevel ParseLogLevel(string setting)
        {
            // Null skips the enum parse. string.Compare against a non-null literal is then
            // non-zero for both legacy checks, so null ends at WARN.
            if (!string.IsNullOrEmpty(setting) && EnumHelpers.TryParse(setting.ToUpper(), out LogLevel logLevel))
            {
                return logLevel;
            }
            // Try legacy names. For simple strings from .NET these will match fine, as they're always case insensitive.
            if (string.Compare(setting, "OFF", StringComparison.OrdinalIgnoreCase) == 0)
            {
                // These legacy names are checked only after the enum parse fails: "off" maps to
                // DISABLED and "all" to TRACE.
                return LogLevel.DISABLED;
            }
            else if (string.Compare(setting, "ALL", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return LogLevel.TRACE;
            }
            return LogLevel.WARN; // Default.
        }
    }
}
