/*
 * Runs every configured header rule over a response and streams all of their findings in rule
 * order.
 */
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.HeaderRules
{
    public class HeadersAnalyzer : IHeadersAnalyzer
    {
        private readonly IEnumerable<IHeaderRule> _rules;
        
        public HeadersAnalyzer(IEnumerable<IHeaderRule> rules)
        {
            _rules = rules;
        }

        public IEnumerable<FindingSensors> Analyze(ResponseDefinition response)
        {
            // A null response, a null header list or an empty header list yields no findings
            // without touching any rule.
            if (response?.ResponseHeaders is null || response.ResponseHeaders.Count == 0)
            {
                yield break;
            }

            // if all rules are disabled, no need to parse the response headers
            if (!_rules.Any(r => r.Enabled))
            {
                yield break;
            }

            // Rules are evaluated one after another, and the rule sequence is enumerated a second
            // time here after the Any check.
            foreach (var rule in _rules)
            {
                foreach (var finding in rule.Evaluate(response))
                {
                    yield return finding;
                }
            }
        }
    }
}
