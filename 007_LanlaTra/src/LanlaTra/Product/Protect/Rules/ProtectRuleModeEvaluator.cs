/*
 * Works out a protect rule's effective ProtectionMode from configuration. The mode read for
 * ruleMode is kept unless the rule's id appears in protect.rules.disabled_rules, which forces OFF.
 */
using System;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages.AppCreate;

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
            var mode = _config.GetProtectionModeValue(ruleMode);

            // The disabled list is read only when the mode is not already OFF. Example: a list
            // holding "sql-injection" turns rule id "SQL-Injection" OFF, because the comparison
            // ignores case.
            if (mode != ProtectionMode.OFF)
            {
                var disabledRules = _config.GetStringArrayValue("protect.rules.disabled_rules");
                for (var i = 0; i < disabledRules.Length; i++)
                {
                    if (string.Equals(disabledRules[i], ruleId, StringComparison.OrdinalIgnoreCase))
                    {
                        mode = ProtectionMode.OFF;
                        break;
                    }
                }
            }

            return mode;
        }
    }
}
