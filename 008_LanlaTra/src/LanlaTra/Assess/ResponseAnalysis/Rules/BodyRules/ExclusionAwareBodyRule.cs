/*
 * Wraps another body rule so that the exclusion manager can suppress it. Name and Enabled come
 * straight from the wrapped rule, and Evaluate returns no findings when that name is excluded;
 * otherwise it returns the wrapped rule's findings.
 */
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Assess.ResponseAnalysis.Rules.BodyRules
{
    public class ExclusionAwareBodyRule : IBodyRule
    {
        private readonly IBodyRule _rule;
        private readonly IResponseRuleExclusionManager _exclusionManager;

        public string Name => _rule.Name;
        public bool Enabled => _rule.Enabled;

        public ExclusionAwareBodyRule(IBodyRule rule, IResponseRuleExclusionManager exclusionManager)
        {
            _rule = rule;
            _exclusionManager = exclusionManager;
        }

        public IEnumerable<FindingSensors> Evaluate(ResponseDefinition response, string responseBody)
        {
            // The exclusion check runs on each Evaluate call rather than once at construction.
            var ruleIsExcluded = _exclusionManager.IsExcluded(Name);
            return ruleIsExcluded ? Enumerable.Empty<FindingSensors>() : _rule.Evaluate(response, responseBody);
        }
    }
}
