/*
 * Maps configuration keys to string values read from TeamServer response objects, with one
 * overload reading a Features object and another reading AppCreationSettings. Each overload
 * switches on the key, reads the matching property, and reports success only when a value was
 * produced. Unknown keys and absent sections both yield false with a null value. Protection rule
 * modes are found by scanning the rule list for a matching id, and the block-at-entry flag takes
 * precedence over the rule's own mode.
 */
using System.Collections.Generic;
using System.Linq;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.TeamServerMessages.AppCreate;

namespace DalteNo.Configurations.Internals.Helpers
{
    internal static class TeamServerToAgentConverter
    {
        /// <summary>
        /// Each null-conditional chain stops at the first null section. If Protect is null for
        /// 'protect.enable', the expression is null, ToString is never called, and the method
        /// returns false. The features argument itself is dereferenced in every case except
        /// default, so it must not be null there.
        /// </summary>
        internal static bool TryConvertToAgentValue(
            string key, Features features, out string value)
        {
            // Key matching is exact and case-sensitive because a string switch compares ordinally,
            // so 'Assess.Enable' falls through to default.
            switch (key)
            {
                case "inventory.enable":
                {
                    value = features.Inventory?.Activity.ToString();
                    return value != null;
                }
                case "inventory.analyze_libraries":
                {
                    value = features.Inventory?.Libraries.ToString();
                    return value != null;
                }
                case "inventory.inspect_database":
                {
                    value = features.Inventory?.MonitorDb.ToString();
                    return value != null;
                }
                case "inventory.inspect_ldap":
                {
                    value = features.Inventory?.MonitorLdap.ToString();
                    return value != null;
                }
                case "inventory.inspect_web_calls":
                {
                    value = features.Inventory?.MonitorWebCalls.ToString();
                    return value != null;
                }
                case "assess.enable":
                {
                    value = features.Assess?.Enabled.ToString();
                    return value != null;
                }
                case "assess.stacktraces":
                {
                    value = features.Assess?.Stacktraces.ToString();
                    return value != null;
                }
                case "assess.sampling.enable":
                {
                    // Sampling sits one level deeper, so either a missing Assess section or a
                    // missing Sampling section yields false.
                    value = features.Assess?.Sampling?.Enabled.ToString();
                    return value != null;
                }
                case "assess.sampling.baseline":
                {
                    value = features.Assess?.Sampling?.Baseline.ToString();
                    return value != null;
                }
                case "assess.sampling.request_frequency":
                {
                    value = features.Assess?.Sampling?.Frequency.ToString();
                    return value != null;
                }
                case "assess.sampling.window_ms":
                {
                    value = features.Assess?.Sampling?.Window.ToString();
                    return value != null;
                }
                case "protect.enable":
                {
                    value = features.Protect?.Enabled.ToString();
                    return value != null;
                }
                case "protect.rules.bot-blocker.enable":
                {
                    value = features.Protect?.BotBlocker.ToString();
                    return value != null;
                }
                // The syslog keys use the agent.security_logger prefix but are read from the
                // ProtectSyslog object inside the Protect section.
                case "agent.security_logger.syslog.enable":
                {
                    value = features.Protect?.ProtectSyslog?.SyslogEnabled.ToString();
                    return value != null;
                }
                case "agent.security_logger.syslog.facility":
                {
                    value = features.Protect?.ProtectSyslog?.SyslogFacilityCode.ToString();
                    return value != null;
                }
                case "agent.security_logger.syslog.ip":
                {
                    // The IP address is already a string, so it is returned as is without
                    // ToString, and any non-null string counts as success.
                    value = features.Protect?.ProtectSyslog?.SyslogIpAddress;
                    return value != null;
                }
                case "agent.security_logger.syslog.port":
                {
                    value = features.Protect?.ProtectSyslog?.SyslogPortNumber.ToString();
                    return value != null;
                }
                case "agent.security_logger.syslog.severity_blocked":
                {
                    value = features.Protect?.ProtectSyslog?.SyslogSeverityBlocked.ToString();
                    return value != null;
                }
                case "agent.security_logger.syslog.severity_blocked_perimeter":
                {
                    value = features.Protect?.ProtectSyslog?.SyslogSeverityBlockedPerimeter.ToString();
                    return value != null;
                }
                case "agent.security_logger.syslog.severity_exploited":
                {
                    value = features.Protect?.ProtectSyslog?.SyslogSeverityExploited.ToString();
                    return value != null;
                }
                case "agent.security_logger.syslog.severity_probed":
                {
                    value = features.Protect?.ProtectSyslog?.SyslogSeverityProbed.ToString();
                    return value != null;
                }
                case "agent.security_logger.syslog.severity_suspicious":
                {
                    value = features.Protect?.ProtectSyslog?.SyslogSeveritySuspicious.ToString();
                    return value != null;
                }
                case "agent.security_logger.syslog.connection_type":
                {
                    value = features.Protect?.ProtectSyslog?.SyslogConnectionType.ToString();
                    return value != null;
                }
                case "agent.logger.level":
                {
                    // Unlike the other cases, this reads LogLevel without a null-conditional step,
                    // so nothing short of ToString returning null makes it return false.
                    value = features.LogLevel.ToString();
                    return value != null;
                }
                default:
                {
                    // Keys not listed above end here with false and null, including those that the
                    // AppCreationSettings overload handles.
                    value = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// Handles the disabled-rules list and the per-rule protect modes. Each protect key maps to
        /// the rule id in its middle segment, so 'protect.rules.xxe.mode' looks up rule id 'xxe'.
        /// The appCreationSettings argument is dereferenced in every case except default, so it
        /// must not be null there.
        /// </summary>
        internal static bool TryConvertToAgentValue(
            string key, AppCreationSettings appCreationSettings, out string value)
        {
            switch (key)
            {
                case "assess.disabled_rules":
                {
                    // A missing Assess section gives null here, which TryConvertRulesToValue turns
                    // into false.
                    var disabledRules = appCreationSettings.Assess?.DisabledRules;
                    return TryConvertRulesToValue(disabledRules, out value);
                }
                case "protect.rules.cmd-injection.mode":
                {
                    return TryConvertRuleToValue(appCreationSettings, "cmd-injection", out value);
                }
                case "protect.rules.cmd-injection-command-backdoors.mode":
                {
                    return TryConvertRuleToValue(
                        appCreationSettings, "cmd-injection-command-backdoors", out value);
                }
                case "protect.rules.cmd-injection-semantic-chained-commands.mode":
                {
                    return TryConvertRuleToValue(
                        appCreationSettings, "cmd-injection-semantic-chained-commands", out value);
                }
                case "protect.rules.cmd-injection-semantic-dangerous-paths.mode":
                {
                    return TryConvertRuleToValue(
                        appCreationSettings, "cmd-injection-semantic-dangerous-paths", out value);
                }
                case "protect.rules.method-tampering.mode":
                {
                    return TryConvertRuleToValue(appCreationSettings, "method-tampering", out value);
                }
                case "protect.rules.sql-injection.mode":
                {
                    return TryConvertRuleToValue(appCreationSettings, "sql-injection", out value);
                }
                case "protect.rules.sql-injection-semantic-chaining.mode":
                {
                    return TryConvertRuleToValue(
                        appCreationSettings, "sql-injection-semantic-chaining", out value);
                }
                case "protect.rules.sql-injection-semantic-dangerous-functions.mode":
                {
                    return TryConvertRuleToValue(
                        appCreationSettings, "sql-injection-semantic-dangerous-functions", out value);
                }
                case "protect.rules.sql-injection-semantic-suspicious-unions.mode":
                {
                    return TryConvertRuleToValue(
                        appCreationSettings, "sql-injection-semantic-suspicious-unions", out value);
                }
                case "protect.rules.sql-injection-semantic-tautologies.mode":
                {
                    return TryConvertRuleToValue(
                        appCreationSettings, "sql-injection-semantic-tautologies", out value);
                }
                case "protect.rules.path-traversal.mode":
                {
                    return TryConvertRuleToValue(appCreationSettings, "path-traversal", out value);
                }
                case "protect.rules.path-traversal-semantic-file-security-bypass.mode":
                {
                    return TryConvertRuleToValue(
                        appCreationSettings, "path-traversal-semantic-file-security-bypass", out value);
                }
                case "protect.rules.reflected-xss.mode":
                {
                    return TryConvertRuleToValue(appCreationSettings, "reflected-xss", out value);
                }
                case "protect.rules.untrusted-deserialization.mode":
                {
                    return TryConvertRuleToValue(appCreationSettings, "untrusted-deserialization", out value);
                }
                case "protect.rules.xxe.mode":
                {
                    return TryConvertRuleToValue(appCreationSettings, "xxe", out value);
                }
                case "protect.rules.unsafe-file-upload.mode":
                {
                    return TryConvertRuleToValue(appCreationSettings, "unsafe-file-upload", out value);
                }
                case "protect.rules.csrf.mode":
                {
                    return TryConvertRuleToValue(appCreationSettings, "csrf", out value);
                }
                default:
                {
                    value = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// Joins rule names with commas and no spaces, so ['a','b'] becomes 'a,b'. An empty list
        /// still returns true, while a null list returns false.
        /// </summary>
        private static bool TryConvertRulesToValue(List<string> rules, out string value)
        {
            if (rules == null)
            {
                value = null;
                return false;
            }

            value = string.Join(",", rules.ToArray());
            return true;
        }

        /// <summary>
        /// Succeeds only when three conditions hold in order: a Protect section exists, the rule id
        /// is found in its rule list, and the found mode is not null. Because &amp;&amp;
        /// short-circuits, the lookup and its debug log are skipped entirely when Protect is null.
        /// </summary>
        private static bool TryConvertRuleToValue(
            AppCreationSettings appCreationSettings, string rule, out string value)
        {
            if (appCreationSettings.Protect != null
                && TryGetProtectionModeFromRule(
                    appCreationSettings.Protect.ProtectionRules, rule, out var mode)
                && mode.HasValue)
            {
                // For a defined enum value, ToString yields the member name, such as
                // BLOCK_AT_PERIMETER, rather than the number.
                value = mode.Value.ToString();
                return true;
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Returns true at the first rule whose Id matches exactly, even if that rule's mode is
        /// null, so later rules with the same id are never seen. False, with a debug log, means the
        /// list is null or holds no such id.
        /// </summary>
        private static bool TryGetProtectionModeFromRule(
            IList<ProtectionRule> rules, string ruleName, out ProtectionMode? mode)
        {
            if (rules != null)
            {
                for (int i = 0; i < rules.Count; i++)
                {
                    var rule = rules[i];
                    if (rule.Id == ruleName)
                    {
                        // BlockAtEntry overrides whatever Mode the rule carries, so a rule with
                        // any other Mode but BlockAtEntry set still reports BLOCK_AT_PERIMETER.
                        if (rule.BlockAtEntry)
                        {
                            mode = ProtectionMode.BLOCK_AT_PERIMETER;
                            return true;
                        }

                        // Whatever rule.Mode holds is returned with true, including null if its
                        // type allows it. A null mode is then rejected by the HasValue check in
                        // TryConvertRuleToValue.
                        mode = rule.Mode;
                        return true;
                    }
                }
            }

            // Reached only when no rule matched, which also covers a null rules list.
            Logging.LogDebug(() => "Rule does not have mode specified by TeamServer: " + ruleName);
            mode = null;
            return false;
        }
    }
}
