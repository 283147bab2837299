/*
 * Wraps another body rule so that it yields no findings while the exclusion manager reports the
 * rule's name as excluded. Otherwise the name, the enabled flag and evaluation all pass straight
 * through to the wrapped rule.
 */
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations;
using LanlaTra.Product.Assess.ResponseAnalysis;
using LanlaTra.Product.Assess.ResponseAnalysis.Rules.BodyRules;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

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
            // Exclusion is checked on each call, not once at construction. When the name is
            // excluded, the wrapped rule's Evaluate is never invoked.
            return _exclusionManager.IsExcluded(Name) ? Enumerable.Empty<FindingSensors>() : _rule.Evaluate(response, responseBody);
        }
    }
}
