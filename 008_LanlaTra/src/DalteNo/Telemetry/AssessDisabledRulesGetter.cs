/*
 * Returns the names of the disabled rules from the sensor init state's rule-action map, computed
 * once and then cached, with duplicates removed.
 */
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Actions;
using LanlaTra.Sensors;

namespace DalteNo.Telemetry
{
    public class AssessDisabledRulesGetter: IAssessDisabledRulesGetter
    {
        private readonly SensorsInitState _sensorsInitState;

        private string[] _disabledRuleNames;

        public AssessDisabledRulesGetter(SensorsInitState sensorsInitState)
        {
            _sensorsInitState = sensorsInitState;
        }

        public IEnumerable<string> GetDisabledRuleNames()
        {
            // Only a non-null result is cached, so a missing state or map makes every call retry
            // the lookup.
            if (_disabledRuleNames is null)
            {
                _disabledRuleNames = GetDisabledRuleNamesFromMap(_sensorsInitState);
            }

            return _disabledRuleNames;
        }

        private static string[] GetDisabledRuleNamesFromMap(SensorsInitState sensorsInitState)
        {
            // The result is null when the state or its map is null, and an empty array when the
            // map reports no disabled rules.
            var disabledRuleNames = (sensorsInitState?.RuleActionMap is null)
                ? null
                : sensorsInitState.RuleActionMap.GetDisabledRules()?.Select(i => i.Name).Distinct().ToArray() ??
                  new string[0];

            return disabledRuleNames;
        }
    }
}
