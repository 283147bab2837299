/*
 * Turns config keys into string values taken from TeamServer messages. One lookup reads server
 * feature flags and the other reads per-application settings. Each lookup is a switch over fixed
 * key names that walks nullable message sections with null-conditional access, and it reports
 * success only when it ends up with a non-null string. Unknown keys give false and a null value.
 * Protect rule modes come from scanning the rule list for a matching id, and a rule flagged to
 * block at entry overrides its stated mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.ServerStartup;
using DalteNo.TeamServerMessages;

namespace DalteNo.Configurations.Internals.Helpers
{
    internal static class SettingToConfigMapper
    {
        /// <summary>
        /// One static logger is shared by all calls, and it is used only for the debug message when
        /// a rule lookup finds no mode.
        /// </summary>
        private static readonly NLog.ILogger Logger = DalteNo.Logs.NLogManager.CreateLogger("SettingToConfigMapper");

        /// <summary>
        /// Gets the value that TeamServer sent for the setting behind the given config key.
        /// </summary>
        /// <returns><c>true</c> if TeamServer provided a value for the key, <c>false</c> otherwise.</returns>
        /// <param name="name">The config key.</param>
        internal static bool TryGetServerSettingForConfigKey(string name, Features features, out string value)
        {
            // Each case stores its string and returns whether it is non-null, so a missing section
            // such as Assess or Sampling makes the result false instead of throwing. For example,
            // with features.Assess null, "assess.enable" sets value to null and returns false.
            switch (name)
            {
                // assess
                case "assess.enable":
                            // The value is whatever ToString gives for the member's type, passed
                            // on without any further formatting.
                            value = features.Assess?.Enabled.ToString();
                            return value != null;
                case "assess.stacktraces":
                            value = features.Assess?.Stacktraces.ToString();
                            return value != null;
                case "assess.sampling.enable":
                            value = features.Assess?.Sampling?.Enabled.ToString();
                            return value != null;
                case "assess.sampling.baseline":
                            value = features.Assess?.Sampling?.Baseline.ToString();
                            return value != null;
                case "assess.sampling.request_frequency":
                            value = features.Assess?.Sampling?.Frequency.ToString();
                            return value != null;
                case "assess.sampling.window_ms":
                            value = features.Assess?.Sampling?.Window.ToString();
                            return value != null;

                // protect
                case "protect.enable":
                            value = features.Protect?.Enabled.ToString();
                            return value != null;
                case "protect.rules.bot-blocker.enable":
                            value = features.Protect?.BotBlocker.ToString();
                            return value != null;
                // The syslog keys are named under agent.security_logger but are read from the
                // Protect section. All of them therefore give false when Protect or ProtectSyslog
                // is absent.
                case "agent.security_logger.syslog.enable":
                            value = features.Protect?.ProtectSyslog?.SyslogEnabled.ToString();
                            return value != null;
                case "agent.security_logger.syslog.facility":
                            value = features.Protect?.ProtectSyslog?.SyslogFacilityCode.ToString();
                            return value != null;
                case "agent.security_logger.syslog.ip":
                            // The IP address is already a string, so it is passed through without
                            // ToString, and an absent address also gives false.
                            value = features.Protect?.ProtectSyslog?.SyslogIpAddress;
                            return value != null;
                case "agent.security_logger.syslog.port":
                            value = features.Protect?.ProtectSyslog?.SyslogPortNumber.ToString();
                            return value != null;
                case "agent.security_logger.syslog.severity_blocked":
                            value = features.Protect?.ProtectSyslog?.SyslogSeverityBlocked.ToString();
                            return value != null;
                case "agent.security_logger.syslog.severity_blocked_perimeter":
                            value = features.Protect?.ProtectSyslog?.SyslogSeverityBlockedPerimeter.ToString();
                            return value != null;
                case "agent.security_logger.syslog.severity_exploited":
                            value = features.Protect?.ProtectSyslog?.SyslogSeverityExploited.ToString();
                            return value != null;
                case "agent.security_logger.syslog.severity_probed":
                            value = features.Protect?.ProtectSyslog?.SyslogSeverityProbed.ToString();
                            return value != null;
                case "agent.security_logger.syslog.severity_suspicious":
                            value = features.Protect?.ProtectSyslog?.SyslogSeveritySuspicious.ToString();
                            return value != null;
                case "agent.security_logger.syslog.connection_type":
                            value = features.Protect?.ProtectSyslog?.SyslogConnectionType.ToString();
                            return value != null;

                // inventory
                case "inventory.enable":
                            // "inventory.enable" is read from the Activity member, not from a
                            // member named Enabled.
                            value = features.Inventory?.Activity.ToString();
                            return value != null;
                case "inventory.inspect_database":
                            value = features.Inventory?.MonitorDb.ToString();
                            return value != null;
                case "inventory.inspect_ldap":
                            value = features.Inventory?.MonitorLdap.ToString();
                            return value != null;
                case "inventory.inspect_web_calls":
                            value = features.Inventory?.MonitorWebCalls.ToString();
                            return value != null;

                // low level override
                case "agent.logger.level":
                            // This case has no null-conditional step: LogLevel is read straight
                            // from features, without the section checks that the other keys go
                            // through.
                            value = features.LogLevel.ToString();
                            return value != null;
            }
            // Only keys that match no case get here, and the out parameter has to be assigned
            // before returning.
            value = null;
            return false;
        }

        /// <summary>
        /// Gets the value that TeamServer sent in the application settings for the given config key.
        /// </summary>
        internal static bool GetAppSettingForConfigKey(string name, AppCreationSettings settings, out string value)
        {
            // The contract is the same as for the server lookup: it returns true only with a
            // non-null value, and false with null for keys that are not listed.
            switch (name)
            {
                // assess
                case "assess.disabled_rules":   
                            // The disabled rules are flattened into one comma-separated string,
                            // and a null Assess section or a null list gives false.
                            return GetListAsString(settings.Assess?.DisabledRules, out value);

                // protect rule overrides
                case "protect.rules.cmd-injection.mode":
                            // Each protect key passes the rule id found between "protect.rules."
                            // and ".mode" in its own name to the shared mode lookup. For example,
                            // "protect.rules.xxe.mode" becomes "xxe".
                            return TryGetValueForRuleMode(settings, "cmd-injection", out value);
                case "protect.rules.cmd-injection-command-backdoors.mode":
                            return TryGetValueForRuleMode(settings, "cmd-injection-command-backdoors", out value);
                case "protect.rules.cmd-injection-semantic-chained-commands.mode":
                            return TryGetValueForRuleMode(settings, "cmd-injection-semantic-chained-commands", out value);
                case "protect.rules.cmd-injection-semantic-dangerous-paths.mode":
                            return TryGetValueForRuleMode(settings, "cmd-injection-semantic-dangerous-paths", out value);

                case "protect.rules.method-tampering.mode":
                            return TryGetValueForRuleMode(settings, "method-tampering", out value);

                case "protect.rules.sql-injection.mode":
                            return TryGetValueForRuleMode(settings, "sql-injection", out value);
                case "protect.rules.sql-injection-semantic-chaining.mode":
                            return TryGetValueForRuleMode(settings, "sql-injection-semantic-chaining", out value);
                case "protect.rules.sql-injection-semantic-dangerous-functions.mode":
                            return TryGetValueForRuleMode(settings, "sql-injection-semantic-dangerous-functions", out value);
                case "protect.rules.sql-injection-semantic-suspicious-unions.mode":
                            return TryGetValueForRuleMode(settings, "sql-injection-semantic-suspicious-unions", out value);
                case "protect.rules.sql-injection-semantic-tautologies.mode":
                            return TryGetValueForRuleMode(settings, "sql-injection-semantic-tautologies", out value);

                case "protect.rules.path-traversal.mode":
                            return TryGetValueForRuleMode(settings, "path-traversal", out value);
                case "protect.rules.path-traversal-semantic-file-security-bypass.mode":
                            return TryGetValueForRuleMode(settings, "path-traversal-semantic-file-security-bypass", out value);

                case "protect.rules.reflected-xss.mode":
                            return TryGetValueForRuleMode(settings, "reflected-xss", out value);

                case "protect.rules.untrusted-deserialization.mode":
                            return TryGetValueForRuleMode(settings, "untrusted-deserialization", out value);

                case "protect.rules.xxe.mode":
                            return TryGetValueForRuleMode(settings, "xxe", out value);

                case "protect.rules.unsafe-file-upload.mode":
                            return TryGetValueForRuleMode(settings, "unsafe-file-upload", out value);
            }
            value = null;
            return false;
        }

        /// <summary>
        /// Null is the only failure. A list ["a","b"] becomes "a,b", and an empty list becomes an
        /// empty string but still returns true.
        /// </summary>
        private static bool GetListAsString(List<string> list, out string value)
        {
            if (list == null)
            {
                value = null;
                return false;
            }

            value = String.Join(",", list.ToArray());
            return true;
        }

        /// <summary>
        /// This returns false when the Protect section is missing, when no rule matches, or when
        /// the matched rule's mode is null; otherwise value is the mode's ToString text.
        /// </summary>
        private static bool TryGetValueForRuleMode(AppCreationSettings settings, string ruleId, out string value)
        {
            if (settings.Protect != null)
            {
                // The out mode is nullable, so success from the rule lookup alone is not enough
                // and the null check follows.
                var tryGetWorked = TryGetRuleMode(settings.Protect.ProtectionRules, ruleId, out var mode);
                if (tryGetWorked && mode != null)
                {
                    value = mode.ToString();
                    return true;
                }
            }
            value = null;
            return false;
        }

        /// <summary>
        /// Looks for matching RuleId in the settings and mode setting in order to update to mode.
        /// </summary>
        private static bool TryGetRuleMode(IList<ProtectionRule> rules, string ruleId, out ProtectionMode? mode)
        {
            // A null rule list is treated like an empty one, and the lookup falls through to the
            // debug log and a false result.
            if (rules != null)
            {
                ProtectionRule rule;
                var i = 0;
                // The rules are scanned in list order, and the first rule whose Id equals ruleId
                // under case-sensitive string equality wins, so any later rule with the same id is
                // never looked at.
                while (i < rules.Count)
                {
                    rule = rules[i];
                    if (rule.Id == ruleId)
                    {
                        // BlockAtEntry takes precedence over Mode, so a rule with BlockAtEntry
                        // true reports BLOCK_AT_PERIMETER whatever its Mode holds.
                        if (rule.BlockAtEntry)
                        {
                            // if "blockAtEntry": true, then its Mode: "PERIMETER"
                            mode = ProtectionMode.BLOCK_AT_PERIMETER;
                        }
                        else
                        {
                            // Mode may itself be null here. The method still returns true, and
                            // TryGetValueForRuleMode then treats the null mode as not set.
                            mode = rule.Mode;
                        }
                        return true;
                    }

                    i++;
                }
            }
            // The lambda lets NLog build the message only when debug logging is enabled, so the
            // string concatenation is skipped otherwise.
            Logger.Debug(() => "Rule does not have mode specified by TeamServer: " + ruleId);
            mode = null;
            return false;
        }
    }
}
