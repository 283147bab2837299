/*
 * Wraps another header rule so it is evaluated only when the exclusion manager does not exclude
 * it, passing the wrapped rule's name and enabled flag through unchanged.
 */
using LanlaTra.Contracts.Security;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.HeaderRules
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
            // Exclusion is checked on each call, using the wrapped rule's name.
            if (!_exclusionManager.IsExcluded(Name))
            {
                return _rule.Evaluate(response);
            }
            // An excluded rule yields an empty sequence rather than null, so callers can enumerate
            // the result without a null check.
            return Enumerable.Empty<FindingSensors>();
        }
    }
}
