/*
 * Wraps another Set-Cookie rule so that it is skipped when the exclusion manager excludes it, and
 * passes Name and Enabled through unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.CookieRules {
    public class ExclusionsAwareSetCookieRule : ISetCookieRule {
        private readonly ISetCookieRule _cookieRule;
        private readonly IResponseRuleExclusionManager _exclusionManager;

        public string Name => _cookieRule.Name;
        public bool Enabled => _cookieRule.Enabled;

        public ExclusionsAwareSetCookieRule(ISetCookieRule cookieRule, IResponseRuleExclusionManager exclusionManager) {
            _cookieRule = cookieRule;
            _exclusionManager = exclusionManager;
        }

        public IEnumerable<FindingSensors> Evaluate(ResponseDefinition response, SetCookieHeader header) {
            // The exclusion is looked up by the wrapped rule's name on every call. An excluded
            // rule is never evaluated and yields an empty sequence, not null.
            if (!_exclusionManager.IsExcluded(Name)) {
                return _cookieRule.Evaluate(response, header);
            }

            return Enumerable.Empty<FindingSensors>();

        }
    }
}
