/*
 * Resolves a rule's effective protection mode. It parses the configured mode, then forces OFF when
 * the rule id is in the "protect.rules.disabled_rules" list.
 */
using System;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Product.Protect.Rules
{
    public class ProtectRuleModeEvaluator : IProtectRuleModeEvaluator
    {
        private readonly IConfiguration _config;

        public ProtectRuleModeEvaluator(IConfiguration config)
        {
            _config = config;
        }

        public ProtectionMode GetMode(string ruleMode, string ruleId)
        {
            var parsedMode = _config.GetProtectionModeValue(ruleMode);

            if (parsedMode == ProtectionMode.OFF)
            {
                return parsedMode;
            }

            var disabledRulesList = _config.GetStringArrayValue("protect.rules.disabled_rules");

            // The match is case-insensitive and ordinal, and the loop stops at the first match.
            // For example, "sql-injection" matches "SQL-Injection", which turns the mode OFF.
            for (var i = 0; parsedMode != ProtectionMode.OFF && i < disabledRulesList.Length; i++)
            {
                if (string.Equals(disabledRulesList[i], ruleId, StringComparison.OrdinalIgnoreCase))
                {
                    parsedMode = ProtectionMode.OFF;
                }
            }

            return parsedMode;
        }
    }
}
