/*
 * Wraps another header rule so that URL exclusions are checked first, and passes through the inner
 * rule's name and enabled state.
 */
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.ResponseAnalysis.Rules.HeaderRules
{
	public class ExclusionsAwareHeaderRule : IHeaderRule
	{
		private readonly IHeaderRule _rule;
		private readonly IResponseRuleExclusionManager _exclusionManager;

		public string Name => _rule.Name;
		public bool Enabled => _rule.Enabled;

		public ExclusionsAwareHeaderRule(IHeaderRule rule, IResponseRuleExclusionManager exclusionManager)
		{
			_rule = rule;
			_exclusionManager = exclusionManager;
		}

		public IEnumerable<FindingSensors> Evaluate(ResponseDefinition response)
		{
			// This method is not an iterator, so the exclusion is checked when Evaluate is called.
			// An excluded rule is never evaluated, whether or not it is enabled.
			if (_exclusionManager.IsExcluded(Name))
			{
				return Enumerable.Empty<FindingSensors>();
			}

			return _rule.Evaluate(response);
		}
	}
}
