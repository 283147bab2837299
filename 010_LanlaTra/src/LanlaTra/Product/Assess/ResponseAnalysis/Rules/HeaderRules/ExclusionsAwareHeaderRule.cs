/*
 * Wraps another header rule and suppresses all of its findings when the exclusion manager lists
 * the rule's name; Name, Enabled and Evaluate otherwise pass straight to the wrapped rule.
 */
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.HeaderRules
{
    public class ExclusionsAwareHeaderRule : IHeaderRule
    {
        private readonly IHeaderRule _rule;
        private readonly IResponseRuleExclusionManager _exclusionManager;

        public string Name
        {
            get
            {
                return _rule.Name;
            }
        }

        public bool Enabled
        {
            get
            {
                return _rule.Enabled;
            }
        }

        public ExclusionsAwareHeaderRule(IHeaderRule rule, IResponseRuleExclusionManager exclusionManager)
        {
            _rule = rule;
            _exclusionManager = exclusionManager;
        }

        /// <summary>
        /// This is not an iterator, so the exclusion check runs at call time, while the wrapped
        /// rule's own enabled check still applies inside its Evaluate.
        /// </summary>
        public IEnumerable<FindingSensors> Evaluate(ResponseDefinition response)
        {
            // if on the excluded rule list, return no findings
            if (_exclusionManager.IsExcluded(Name))
            {
                return Enumerable.Empty<FindingSensors>();
            }

            return _rule.Evaluate(response);
        }
    }
}
