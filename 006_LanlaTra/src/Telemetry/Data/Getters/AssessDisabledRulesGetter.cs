/*
 * Reports the distinct names of rules the shared rule action map marks as disabled. The list is
 * computed on the first request and cached.
 */
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Policy;
using LanlaTra.Sensors;

namespace LanlaTra.Telemetry.Data.Getters
{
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
            // The first result is cached, even an empty one produced before the map exists, so
            // later changes to the map are not seen.
            return _disabledRuleNames ??= GetDisabledRuleNamesFromMap(_sensorsInitState);
        }

        private static string[] GetDisabledRuleNamesFromMap(SensorsInitState sensorsInitState)
        {
            // A null at any step of the chain yields an empty array. Duplicate names are removed.
            return sensorsInitState?.RuleActionMap?.GetDisabledRules()
                       ?.Select(i => i.Name)
                       .Distinct()
                       .ToArray()
                   ?? new string[]{};
        }
    }
}
