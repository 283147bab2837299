/*
 * Lists the distinct names of the rules that the rule-action map reports as disabled. The list is
 * computed on the first request and cached after that.
 */
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Sensors;

namespace LanlaTra.Telemetry.Getters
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
			// A missing state or map yields an empty array. That array is cached too, so later
			// changes to the map are not picked up.
			_disabledRuleNames ??= GetDisabledRuleNamesFromMap(_sensorsInitState);

			return _disabledRuleNames;
		}

		private static string[] GetDisabledRuleNamesFromMap(SensorsInitState sensorsInitState)
		{
			var disabledRules = sensorsInitState?.RuleActionMap?.GetDisabledRules();
			return disabledRules?.Select(i => i.Name).Distinct().ToArray() ?? new string[0];
		}
	}
}
