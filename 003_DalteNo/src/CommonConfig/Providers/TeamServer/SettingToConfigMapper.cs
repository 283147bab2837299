/*
 * Translates named configuration keys into values taken from two server-supplied message objects:
 * one holds feature flags and the other holds application settings. Each lookup switches on the
 * exact key string and signals through its bool result whether it produced a value, so a caller
 * can fall back to another source when it gets false. Protection rule modes go through a helper
 * chain that searches the rule list by id and turns the block-at-entry flag into a
 * perimeter-blocking mode.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.Logs;

namespace DalteNo.CommonConfig.Providers.TeamServer
{
	static class SettingToConfigMapper
	{
		/// <summary>
		/// Keys match only as whole, case-sensitive strings. Nested sections are reached with
		/// null-conditional access, so an absent section gives null instead of throwing. For
		/// example, if Protect is null, the syslog port key yields null and the method returns
		/// false.
		/// </summary>
		internal static bool GetServerSettingForConfigKey(string name, Features features, out object value)
		{
			switch (name)
			{
				case "assess.enable":
					value = features.Assess?.Enabled;
					break;
				case "assess.stacktraces":
					value = features.Assess?.Stacktraces;
					break;
				// sampling
				case "assess.sampling.enable":
					value = features.Assess?.Sampling?.Enabled;
					break;
				case "assess.sampling.baseline":
					value = features.Assess?.Sampling?.Baseline;
					break;
				case "assess.sampling.request_frequency":
					value = features.Assess?.Sampling?.Frequency;
					break;
				case "assess.sampling.window_ms":
					value = features.Assess?.Sampling?.Window;
					break;

				// protect
				case "protect.enable":
					value = features.Protect?.Enabled;
					break;
				case "protect.rules.bot-blocker.enable":
					// The bot-blocker switch sits directly on the Protect section rather than
					// under a rules list.
					value = features.Protect?.BotBlocker;
					break;

				// syslog
				case "agent.security_logger.syslog.enable":
					value = features.Protect?.ProtectSyslog?.SyslogEnabled;
					break;
				case "agent.security_logger.syslog.facility":
					value = features.Protect?.ProtectSyslog?.SyslogFacilityCode;
					break;
				case "agent.security_logger.syslog.ip":
					value = features.Protect?.ProtectSyslog?.SyslogIpAddress;
					break;
				case "agent.security_logger.syslog.port":
					value = features.Protect?.ProtectSyslog?.SyslogPortNumber;
					break;
				case "agent.security_logger.syslog.severity_blocked":
					value = features.Protect?.ProtectSyslog?.SyslogSeverityBlocked;
					break;
				case "agent.security_logger.syslog.severity_exploited":
					value = features.Protect?.ProtectSyslog?.SyslogSeverityExploited;
					break;
				case "agent.security_logger.syslog.severity_probed":
					value = features.Protect?.ProtectSyslog?.SyslogSeverityProbed;
					break;
				case "agent.security_logger.syslog.connection_type":
					value = features.Protect?.ProtectSyslog?.SyslogConnectionType;
					break;

				case "inventory.enable":
					// The inventory enable key reads the Activity flag, not a field named Enabled.
					value = features.Inventory?.Activity;
					break;
				case "inventory.analyze_libraries":
					value = features.Inventory?.Libraries;
					break;
				case "inventory.inspect_database":
					value = features.Inventory?.MonitorDb;
					break;
				case "inventory.inspect_ldap":
					value = features.Inventory?.MonitorLdap;
					break;
				case "inventory.inspect_web_calls":
					value = features.Inventory?.MonitorWebCalls;
					break;

				// logging
				case "agent.logger.level":
					value = features.LogLevel;
					break;

				default:
					value = null;
					return false;
			}

			// A recognised key still returns false when the message left that setting out, so a
			// true result always comes with a non-null value.
			return value != null;
		}

		/// <summary>
		/// Unlike the feature lookup, every branch here returns directly. An unknown key gives null
		/// and false.
		/// </summary>
		internal static bool GetAppSettingForConfigKey(string name, AppCreationSettings settings, out object value)
		{
			switch (name)
			{
				case "assess.disabled_rules":
					// A present but empty list still counts as a value and yields an empty array
					// with true.
					return GetListAsStringArray(settings.Assess?.DisabledRules, out value);

				// mode for each rule
				case "protect.rules.cmd-injection.mode":
					return GetValueForRuleMode(settings, "cmd-injection", out value);
				case "protect.rules.method-tampering.mode":
					return GetValueForRuleMode(settings, "method-tampering", out value);
				case "protect.rules.sql-injection.mode":
					return GetValueForRuleMode(settings, "sql-injection", out value);
				case "protect.rules.sql-injection-semantic-chaining.mode":
					return GetValueForRuleMode(settings, "sql-injection-semantic-chaining", out value);
				case "protect.rules.sql-injection-semantic-dangerous-functions.mode":
					return GetValueForRuleMode(settings, "sql-injection-semantic-dangerous-functions", out value);
				case "protect.rules.sql-injection-semantic-suspicious-unions.mode":
					return GetValueForRuleMode(settings, "sql-injection-semantic-suspicious-unions", out value);
				case "protect.rules.sql-injection-semantic-tautologies.mode":
					return GetValueForRuleMode(settings, "sql-injection-semantic-tautologies", out value);
				case "protect.rules.path-traversal.mode":
					return GetValueForRuleMode(settings, "path-traversal", out value);
				case "protect.rules.reflected-xss.mode":
					return GetValueForRuleMode(settings, "reflected-xss", out value);
				case "protect.rules.untrusted-deserialization.mode":
					return GetValueForRuleMode(settings, "untrusted-deserialization", out value);
				case "protect.rules.xxe.mode":
					return GetValueForRuleMode(settings, "xxe", out value);
				case "protect.rules.unsafe-file-upload.mode":
					return GetValueForRuleMode(settings, "unsafe-file-upload", out value);
				case "protect.rules.csrf.mode":
					return GetValueForRuleMode(settings, "csrf", out value);

				default:
					value = null;
					return false;
			}
		}

		/// <summary>
		/// ToArray copies the list, so later changes to the message's list do not reach the
		/// returned array.
		/// </summary>
		private static bool GetListAsStringArray(List<string> list, out object value)
		{
			value = null;

			if (list == null)
			{
				return false;
			}

			value = list.ToArray();
			return true;
		}

		private static bool GetValueForRuleMode(AppCreationSettings settings, string ruleId, out object value)
		{
			// A missing Protect section skips the search, so nothing is logged and no mode is
			// produced.
			if (settings.Protect != null && TryGetRuleMode(settings.Protect.ProtectionRules, ruleId, out var mode))
			{
				value = mode.Value;
				return true;
			}

			// This boxes to null, so callers see the same null value as they get for an unknown
			// key.
			value = default(ProtectionMode?);
			return false;
		}

		/// <summary>
		/// Ids are compared with ordinal, case-sensitive string equality, and the first matching
		/// rule wins if ids repeat. Only a true result carries a mode.
		/// </summary>
		private static bool TryGetRuleMode(IList<ProtectionRule> rules, string ruleId, out ProtectionMode? mode)
		{
			if (rules != null)
			{
				var ruleCount = rules.Count;
				for (var i = 0; i < ruleCount; i++)
				{
					var rule = rules[i];
					if (rule.Id == ruleId)
					{
						// Blocking at entry overrides whatever mode the rule also carries.
						if (rule.BlockAtEntry)
						{
							mode = ProtectionMode.BLOCK_AT_PERIMETER;
						}
						else
						{
							mode = rule.Mode;
						}
						return true;
					}
				}
			}

			// This is reached both when the rule list is null and when no rule has the requested
			// id.
			Logging.LogDebug(() => $"Rule does not have mode specified by TeamServer: {ruleId}");
			mode = default(ProtectionMode?);
			return false;
		}
	}
}
