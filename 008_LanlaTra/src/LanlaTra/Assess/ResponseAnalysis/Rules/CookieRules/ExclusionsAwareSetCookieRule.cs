/*
 * Wraps a Set-Cookie rule and gives it the same Name and Enabled. Before delegating, it checks the
 * exclusion manager by that name.
 */
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.ResponseAnalysis.Rules.CookieRules
{
	public class ExclusionsAwareSetCookieRule : ISetCookieRule
	{
		private readonly ISetCookieRule _cookieRule;
		private readonly IResponseRuleExclusionManager _exclusionManager;

		public string Name => _cookieRule.Name;

		public bool Enabled => _cookieRule.Enabled;

		public ExclusionsAwareSetCookieRule(ISetCookieRule cookieRule,
		                                    IResponseRuleExclusionManager exclusionManager)
		{
			_cookieRule = cookieRule;
			_exclusionManager = exclusionManager;
		}

		public IEnumerable<FindingSensors> Evaluate(ResponseDefinition response, SetCookieHeader header)
		{
			// An excluded rule returns an empty result, and the wrapped rule's Evaluate is never
			// called.
			if (_exclusionManager.IsExcluded(Name))
			{
				return Enumerable.Empty<FindingSensors>();
			}

			return _cookieRule.Evaluate(response, header);
		}
	}
}
