/*
 * Turns dotted configuration key names into string values read from two kinds of settings objects:
 * feature settings and application creation settings. Each entry point switches on the key. A
 * known key reads its nested property through null-conditional access and turns it into a string,
 * and success is reported only when a value came out. Unknown keys give null and false. Rule mode
 * keys go through two helpers that search the protection rule list by id, where a block-at-entry
 * flag overrides the rule's own mode.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.TeamServerMessages.Protect.Syslog;
using DalteNo.TeamServerMessages.ServerStartup;

namespace DalteNo.Configurations.Internals.Helpers
{
    internal static class SettingToConfigMapper
    {
        /// <summary>
        /// Used only to record, at debug level, that a protection rule id has no mode to report.
        /// </summary>
        private static readonly NLog.ILogger Logger = Logs.NLogManager.CreateLogger(nameof(SettingToConfigMapper));

        /// <summary>
        /// Every branch dereferences features directly, so features itself must not be null. Only
        /// the sections under it may be missing, and a missing section yields false rather than an
        /// exception.
        /// </summary>
        internal static bool TryGetServerSettingForConfigKey(string name, Features features, out string value)
        {
            switch (name)
            {
                case "agent.logger.level":
                    // LogLevel is read without null-conditional access, so this key does not
                    // depend on any optional section being present.
                    value = features.LogLevel.ToString();
                    return value != null;

                case "assess.enable":
                    // If Assess is null, the rest of the chain, including ToString, is skipped and
                    // value becomes null. For example, a features object with no Assess section
                    // returns false here.
                    value = features.Assess?.Enabled.ToString();
                    return value != null;

                case "assess.stacktraces":
                    value = features.Assess?.Stacktraces.ToString();
                    return value != null;

                case "assess.sampling.enable":
                    // Both Assess and Sampling must be present. If either is null, the result is
                    // null and false.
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

                case "protect.enable":
                    value = features.Protect?.Enabled.ToString();
                    return value != null;

                case "protect.rules.bot-blocker.enable":
                    // The bot blocker key reads a property directly on the Protect section, with
                    // no rules-list lookup.
                    value = features.Protect?.BotBlocker.ToString();
                    return value != null;

                case "agent.security_logger.syslog.enable":
                    // The syslog keys need both Protect and ProtectSyslog to be non-null.
                    value = features.Protect?.ProtectSyslog?.SyslogEnabled.ToString();
                    return value != null;

                case "agent.security_logger.syslog.facility":
                    value = features.Protect?.ProtectSyslog?.SyslogFacilityCode.ToString();
                    return value != null;

                case "agent.security_logger.syslog.ip":
                    // SyslogIpAddress is already a string, so it is passed through without
                    // ToString. A null address therefore returns false even when the syslog
                    // section exists.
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

                case "inventory.enable":
                    // The inventory enable key maps to the Activity property of the inventory
                    // section.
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
            }
            // Reached for any key not listed above, including a null name, since a null string
            // matches no case.
            value = null;
            return false;
        }

        /// <summary>
        /// Each key either flattens the disabled rule list or resolves a protection rule mode. The
        /// rule id passed on is the key with the "protect.rules." prefix and ".mode" suffix
        /// removed. For example, "protect.rules.xxe.mode" looks up rule "xxe".
        /// </summary>
        internal static bool GetAppSettingForConfigKey(string name, AppCreationSettings settings, out string value)
        {
            switch (name)
            {
                case "assess.disabled_rules":
                    // If Assess or its DisabledRules is null, the helper receives null and reports
                    // false.
                    return GetListAsString(settings.Assess?.DisabledRules, out value);

                case "protect.rules.cmd-injection.mode":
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
        /// Reports false only for a null list. An empty list still succeeds.
        /// </summary>
        private static bool GetListAsString(List<string> list, out string value)
        {
            if (list == null)
            {
                value = null;
                return false;
            }
            // For example, a list of "a" and "b" gives "a,b", and an empty list gives an empty
            // string with true.
            value = string.Join(",", list.ToArray());
            return true;
        }

        /// <summary>
        /// Succeeds only when the Protect section exists, a rule with the id is found, and the
        /// resolved mode is non-null. A matching rule with no block-at-entry flag and a null Mode
        /// therefore gives false.
        /// </summary>
        private static bool TryGetValueForRuleMode(AppCreationSettings settings, string ruleId, out string value)
        {
            if (settings.Protect != null)
            {
                // TryGetRuleMode can return true with a null mode, so the extra null check is what
                // turns that case into a failure.
                if (TryGetRuleMode(settings.Protect.ProtectionRules, ruleId, out var mode) && mode != null)
                {
                    // The enum value is rendered by ToString as its member name, for example
                    // BLOCK_AT_PERIMETER.
                    value = mode.Value.ToString();
                    return true;
                }
            }
            value = null;
            return false;
        }

        /// <summary>
        /// Linear search where the first rule with a matching Id wins, and later duplicates are
        /// ignored. It returns true whenever a match is found, even if the mode is null, leaving
        /// the null check to the caller.
        /// </summary>
        private static bool TryGetRuleMode(IList<ProtectionRule> rules, string ruleId, out ProtectionMode? mode)
        {
            if (rules != null)
            {
                for (int i = 0; i < rules.Count; i++)
                {
                    var rule = rules[i];
                    if (rule.Id == ruleId)
                    {
                        // BlockAtEntry is compared with true, so a null or false flag falls
                        // through to the rule's own Mode.
                        if (rule.BlockAtEntry == true)
                        {
                            mode = ProtectionMode.BLOCK_AT_PERIMETER;
                            return true;
                        }
                        mode = rule.Mode;
                        return true;
                    }
                }
            }
            // Logged both when the rule list is null and when no rule matches. The message is
            // passed as a lambda, so NLog builds the string only when debug logging is enabled.
            Logger.Debug(() => "Rule does not have mode specified by TeamServer: " + ruleId);
            mode = null;
            return false;
        }
    }
}
