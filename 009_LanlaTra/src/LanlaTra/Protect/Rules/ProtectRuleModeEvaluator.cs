/*
 * Works out a rule's effective protection mode. It first takes the configured mode for ruleMode
 * from the configuration, then turns the rule OFF when ruleId appears, ignoring case, in the
 * "protect.rules.disabled_rules" list. The disabled list is only read when the configured mode is
 * not already OFF.
 */
using System;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Protect.Rules
{
    public class ProtectRuleModeEvaluator : IProtectRuleModeEvaluator
    {
        public ProtectionMode GetMode(IConfiguration config, string ruleMode, string ruleId, Features features = null, AppCreationSettings appSettings = null)
        {
            var mode = config.GetProtectionModeValue(ruleMode, features, appSettings);
            if (mode != ProtectionMode.OFF)
            {
                var disabledRules = config.GetStringArrayValue("protect.rules.disabled_rules");
                if (disabledRules != null)
                {
                    for (int i = 0; i < disabledRules.Length; i++)
                    {
                        if (string.Equals(disabledRules[i], ruleId, StringComparison.OrdinalIgnoreCase))
                        {
                            return ProtectionMode.OFF;
                        }
                    }
                }
            }
            
            // When the disabled list is missing, or ruleId is not in it, the configured mode is
            // returned unchanged.
            return mode;
        }
    }
}
