/*
 * Resolves a rule's effective protection mode from configuration. A rule listed in
 * protect.rules.disabled_rules is forced to NO_ACTION whatever its configured mode.
 */
using System;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Protect.Rules
{
    public class ProtectRuleModeEvaluator : IProtectRuleModeEvaluator
    {
        public ProtectionMode GetMode(
            IConfiguration config,
            string ruleMode,
            string ruleId,
            Features features = null,
            AppCreationSettings appSettings = null)
        {
            ProtectionMode mode = config.GetProtectionModeValue(ruleMode, features, appSettings);
            if (mode != ProtectionMode.NO_ACTION)
            {
                // The disabled list is read only when the rule would otherwise act, because a
                // NO_ACTION result cannot change.
                string[] disabledRules = config.GetStringArrayValue("protect.rules.disabled_rules");
                if (disabledRules != null)
                {
                    for (int i = 0; i < disabledRules.Length; i++)
                    {
                        // Ids are compared ignoring case, so "SQL-Injection" in configuration
                        // disables rule "sql-injection".
                        if (string.Equals(disabledRules[i], ruleId, StringComparison.OrdinalIgnoreCase))
                        {
                            mode = ProtectionMode.NO_ACTION;
                            break;
                        }
                    }
                }
            }

            return mode;
        }
    }
}
