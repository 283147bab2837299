/*
 * Wraps another Set-Cookie rule: it returns no findings when the exclusion manager excludes the
 * rule's name, and otherwise passes the call through unchanged.
 */
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Assess.ResponseAnalysis.Rules.CookieRules
{
    public class ExclusionsAwareSetCookieRule : ISetCookieRule
    {
        private readonly ISetCookieRule _cookieRule;
        private readonly IResponseRuleExclusionManager _exclusionManager;

        public string Name => _cookieRule.Name;
        /// <summary>
        /// Enabled comes straight from the inner rule, so an excluded rule still reports itself
        /// enabled, and only Evaluate applies the exclusion.
        /// </summary>
        public bool Enabled => _cookieRule.Enabled;

        public ExclusionsAwareSetCookieRule(ISetCookieRule cookieRule, IResponseRuleExclusionManager exclusionManager)
        {
            _cookieRule = cookieRule;
            _exclusionManager = exclusionManager;
        }

        public IEnumerable<Model.Trace.FindingSensors> Evaluate(Model.ResponseDefinition response, SetCookieHeader header)
        {
            if (_exclusionManager.IsExcluded(Name))
            {
                return Enumerable.Empty<Model.Trace.FindingSensors>();
            }

            return _cookieRule.Evaluate(response, header);
        }
    }
}
