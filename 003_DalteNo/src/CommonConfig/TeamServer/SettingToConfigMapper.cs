/*
 * Resolves a configuration key name to a value taken from settings objects sent by the server.
 * GetServerSettingForConfigKey reads feature switches, sampling, syslog, inventory and log-level
 * values from a Features object. GetAppSettingForConfigKey reads disabled assess rules and
 * per-rule protect modes from an AppCreationSettings object. Both follow a try-get pattern: a true
 * result means the out value holds a usable setting. Unknown keys yield false with a null value.
 * Nothing is cached, so each call reads the objects passed in.
 */
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using System.Collections.Generic;

namespace DalteNo.CommonConfig.TeamServer
{
    internal static class SettingToConfigMapper
    {
        /// <summary>
        /// Keys are matched exactly and case-sensitively by the switch. Returns false when the key
        /// is unknown or when the server left that setting out.
        /// </summary>
        internal static bool GetServerSettingForConfigKey(string name, Features features, out object value)
        {
            switch (name)
            {
                // ASSESS

                case "assess.enable":
                    // The ?. chain gives null when the parent object is missing or the property
                    // itself is null. A null nullable value boxes to a null reference, so the next
                    // line reports the setting as absent rather than returning a default such as
                    // false.
                    value = features.Assess?.Enabled;
                    return value != null;
                case "assess.stacktraces":
                    value = features.Assess?.Stacktraces;
                    return value != null;
                case "assess.sampling.enable":
                    value = features.Assess?.Sampling?.Enabled;
                    return value != null;
                case "assess.sampling.baseline":
                    value = features.Assess?.Sampling?.Baseline;
                    return value != null;
                case "assess.sampling.request_frequency":
                    value = features.Assess?.Sampling?.Frequency;
                    return value != null;
                case "assess.sampling.window_ms":
                    value = features.Assess?.Sampling?.Window;
                    return value != null;

                // PROTECT

                case "protect.enable":
                    value = features.Protect?.Enabled;
                    return value != null;
                case "protect.rules.bot-blocker.enable":
                    value = features.Protect?.BotBlocker;
                    return value != null;

                // These agent.security_logger keys are still read from the Protect section.
                // Without Protect, every syslog key reports absent.
                case "agent.security_logger.syslog.enable":
                    value = features.Protect?.ProtectSyslog?.SyslogEnabled;
                    return value != null;
                case "agent.security_logger.syslog.facility":
                    value = features.Protect?.ProtectSyslog?.SyslogFacilityCode;
                    return value != null;
                case "agent.security_logger.syslog.ip":
                    value = features.Protect?.ProtectSyslog?.SyslogIpAddress;
                    return value != null;
                case "agent.security_logger.syslog.port":
                    value = features.Protect?.ProtectSyslog?.SyslogPortNumber;
                    return value != null;
                case "agent.security_logger.syslog.severity_blocked":
                    value = features.Protect?.ProtectSyslog?.SyslogSeverityBlocked;
                    return value != null;
                case "agent.security_logger.syslog.severity_exploited":
                    value = features.Protect?.ProtectSyslog?.SyslogSeverityExploited;
                    return value != null;
                case "agent.security_logger.syslog.severity_probed":
                    value = features.Protect?.ProtectSyslog?.SyslogSeverityProbed;
                    return value != null;
                case "agent.security_logger.syslog.connection_type":
                    value = features.Protect?.ProtectSyslog?.SyslogConnectionType;
                    return value != null;

                // INVENTORY

                case "inventory.enable":
                    // The inventory.enable key takes its value from the Activity property, not
                    // from a property named Enabled.
                    value = features.Inventory?.Activity;
                    return value != null;
                case "inventory.analyze_libraries":
                    value = features.Inventory?.Libraries;
                    return value != null;
                case "inventory.inspect_database":
                    value = features.Inventory?.MonitorDb;
                    return value != null;
                case "inventory.inspect_ldap":
                    value = features.Inventory?.MonitorLdap;
                    return value != null;
                case "inventory.inspect_web_calls":
                    value = features.Inventory?.MonitorWebCalls;
                    return value != null;

                // LOGGING

                case "agent.logger.level":
                    value = features.LogLevel;
                    return value != null;
            }
            // The out parameter must be assigned on every path, so keys the switch does not know
            // come back as null with false.
            value = null;
            return false;
        }


        /// <summary>
        /// Covers only keys whose values need reshaping. The disabled-rules list becomes an array,
        /// and each protect rule's mode is looked up by rule id in the rule list.
        /// </summary>
        internal static bool GetAppSettingForConfigKey(string name, AppCreationSettings settings, out object value)
        {
            switch (name)
            {
                case "assess.disabled_rules":
                    return GetListAsStringArray(settings.Assess?.DisabledRules, out value);

                case "protect.rules.cmd-injection.mode":
                    // The rule id passed is the key's middle segment. For example,
                    // protect.rules.xxe.mode searches for the rule id xxe.
                    return GetValueForRuleMode(settings, "cmd-injection", out value);
                case "protect.rules.method-tampering.mode":
                    return GetValueForRuleMode(settings, "method-tampering", out value);
                case "protect.rules.sql-injection.mode":
                    return GetValueForRuleMode(settings, "sql-injection", out value);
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
            }
            value = null;
            return false;
        }

        private static bool GetListAsStringArray(List<string> list, out object value)
        {
            if (list == null)
            {
                value = null;
                return false;
            }
            // A missing list means absent. An empty list still returns true, with an empty
            // string[], so the caller sees that no rules are disabled. ToArray copies the items
            // into a new array.
            value = list.ToArray();
            return true;
        }

        private static bool GetValueForRuleMode(AppCreationSettings settings, string ruleId, out object value)
        {
            // Success depends only on the Protect section being present. A rule missing from the
            // list still returns true, carrying the fallback mode from GetRuleMode.
            if (settings.Protect != null)
            {
                value = GetRuleMode(settings.Protect.ProtectionRules, ruleId);
                return true;
            }

            value = null;
            return false;
        }

        private static ProtectionMode GetRuleMode(IList<ProtectionRule> rules, string ruleId)
        {
            if (rules != null)
            {
                for (var i = 0; i < rules.Count; i++)
                {
                    var rule = rules[i];
                    // String == is an ordinal, case-sensitive comparison. When ids repeat, the
                    // first matching rule wins.
                    if (rule.Id == ruleId)
                    {
                        // BlockAtEntry takes precedence over Mode. A rule with Mode MONITORING and
                        // BlockAtEntry true resolves to BLOCK_AT_PERIMETER.
                        if (rule.BlockAtEntry)
                        {
                            return ProtectionMode.BLOCK_AT_PERIMETER;
                        }
                        return rule.Mode;
                    }
                }
            }

            // This point is reached when the rule list is null or has no matching id. In either
            // case the method logs a warning and falls back to MONITORING instead of failing.
            Logging.LogWarning("Rule does not have mode specified by TeamServer:" + ruleId);
            return ProtectionMode.MONITORING;
        }
    }
}
