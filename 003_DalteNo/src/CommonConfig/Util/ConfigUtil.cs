/*
 * Turns raw configuration strings into enum settings. Each parser first tries a case-insensitive
 * EnumHelpers match, then falls back to a fixed or caller-supplied default on null, empty or
 * unrecognized input. Some parsers also accept alias words. ShouldCaptureStackTraces builds on
 * ParseStackTraceConfig to answer a yes/no question from an IConfig.
 */
using DalteNo.CommonConfig.Enums;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Protect;
using System;
using DalteNo.TeamServerMessages.Protect.Syslog;
using DalteNo.Configurations.Enums;
using StackTraceConfiguration = DalteNo.CommonConfig.Enums.StackTraceConfiguration;

namespace DalteNo.CommonConfig.Util
{
	public static class ConfigUtil
	{
		public static ServerEnvironment ParseServerEnvironment(string setting)
		{
			if (!string.IsNullOrEmpty(setting) && EnumHelpers.TryParse(setting, true, out ServerEnvironment result))
			{
				return result;
			}
			return ServerEnvironment.DEFAULT;
		}

		public static StackTraceConfiguration ParseStackTraceConfig(string setting)
		{
			if (!string.IsNullOrEmpty(setting) && EnumHelpers.TryParse(setting, true, out StackTraceConfiguration result))
			{
				return result;
			}
			return StackTraceConfiguration.Full;
		}

		public static SyslogConnectionType ParseSyslogConnectionType(string setting)
		{
			if (!string.IsNullOrEmpty(setting) && EnumHelpers.TryParse(setting, true, out SyslogConnectionType result))
			{
				return result;
			}
			return SyslogConnectionType.Unencrypted;
		}

		/// <summary>
		/// Fallback order is the parsed value, then defaultSeverity if given, then Alert. For
		/// example, "bogus" with no default gives Alert.
		/// </summary>
		public static SyslogSeverity ParseSyslogSeverity(string setting, SyslogSeverity? defaultSeverity = null)
		{
			if (!string.IsNullOrEmpty(setting) && EnumHelpers.TryParse(setting, true, out SyslogSeverity result))
			{
				return result;
			}
			if (!defaultSeverity.HasValue)
			{
				return SyslogSeverity.Alert;
			}
			return defaultSeverity.Value;
		}

		/// <summary>
		/// Empty input returns defaultValue silently, and unrecognized non-empty input logs an
		/// error before returning it. The aliases "monitor", "block", "block_at_perimeter" and
		/// "off" are matched only after a direct enum-name parse fails.
		/// </summary>
		public static ProtectionMode ParseProtectionMode(string setting, ProtectionMode defaultValue = ProtectionMode.MONITORING)
		{
			if (string.IsNullOrEmpty(setting))
			{
				return defaultValue;
			}
			if (EnumHelpers.TryParse(setting, true, out ProtectionMode result))
			{
				return result;
			}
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
			Logs.Logging.LogError(() => string.Format("Did not recognize value for Protect rule mode: {0}.  Using default setting {1}", setting, defaultValue));
			return defaultValue;
		}

		/// <summary>
		/// "OFF" and "ALL" are tried only when a direct enum parse fails, and they map to DISABLED
		/// and TRACE. Null, empty or any other text gives WARN.
		/// </summary>
		public static LogLevel ParseLogLevel(string setting)
		{
			if (!string.IsNullOrEmpty(setting) && EnumHelpers.TryParse(setting, true, out LogLevel result))
			{
				return result;
			}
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

		/// <summary>
		/// An unset or unparseable assess.stacktraces value parses to Full, so capture stays on
		/// unless the setting is Minimal in any letter case.
		/// </summary>
		public static bool ShouldCaptureStackTraces(IConfig config)
		{
			return ParseStackTraceConfig(config.GetStringValue("assess.stacktraces", null, null)) != StackTraceConfiguration.Minimal;
		}
	}
}
