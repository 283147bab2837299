/*
 * Runs every configured cookie rule against each Set-Cookie header of one response and streams
 * their findings. Because Analyze is an iterator, no check, parsing or rule call happens until the
 * caller enumerates the result.
 */
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.CookieRules
{
    public class CookieAnalyzer : ICookieAnalyzer
    {
        private readonly IEnumerable<ISetCookieRule> _rules;
        private readonly ICookieParser _cookieParser;

        public CookieAnalyzer(IEnumerable<ISetCookieRule> rules, ICookieParser cookieParser)
        {
            _rules = rules;
            _cookieParser = cookieParser;
        }

        public IEnumerable<FindingSensors> Analyze(ResponseDefinition response)
        {
            if (response?.ResponseHeaders == null)
            {
                yield break;
            }
            // When no rule is enabled the parser is never called; once any one is enabled, every
            // rule, enabled or not, is handed each header.
            if (!_rules.Any(r => r.Enabled))
            {
                yield break;
            }

            // Materialized once so the parser runs a single time even though the list is walked
            // again for each rule.
            var setCookieHeaders = _cookieParser.ParseSetCookieHeaders(response).ToList();

            if (setCookieHeaders.Count == 0)
            {
                yield break;
            }

            // Findings come out rule by rule: all headers for the first rule, then all headers for
            // the next.
            foreach (var rule in _rules)
            {
                foreach (var setCookieHeader in setCookieHeaders)
                {
                    foreach (var finding in rule.Evaluate(response, setCookieHeader))
                    {
                        yield return finding;
                    }
                }
            }
        }
    }
}
