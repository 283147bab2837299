/*
 * Returns the distinct names of rules that the sensor initialization state's rule action map
 * reports as disabled. The list is computed on the first call and cached for the lifetime of the
 * instance. A missing state, map or rule list gives an empty array.
 */
namespace LanlaTra.Telemetry.Data.Getters
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Model;

    public class AssessDisabledRulesGetter : IAssessDisabledRulesGetter
    {
        private readonly SensorsInitState _sensorsInitState;
        private string[] _disabledRuleNames;

        public AssessDisabledRulesGetter(SensorsInitState sensorsInitState)
        {
            _sensorsInitState = sensorsInitState;
        }

        public IEnumerable<string> GetDisabledRuleNames()
        {
            // An empty result is a non-null array and is cached too, so rules disabled later are
            // not picked up.
            if (_disabledRuleNames == null)
            {
                _disabledRuleNames = GetDisabledRuleNamesFromMap(_sensorsInitState);
            }

            return _disabledRuleNames;
        }

        private static string[] GetDisabledRuleNamesFromMap(SensorsInitState sensorsInitState)
        {
            var ruleActionMap = sensorsInitState?.RuleActionMap;
            var disabledRule = ruleActionMap == null
                ? null
                : ruleActionMap.GetDisabledRules();

            var disabledRuleNames = disabledRule == null
                ? null
                : disabledRule
                    .Select(i => i.Name)
                    .Distinct()
                    .ToArray();

            return disabledRuleNames ?? Array.Empty<string>();
        }
    }
}
