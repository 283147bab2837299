/*
 * Runs each Set-Cookie rule over the cookies parsed from one response and streams out the rules'
 * findings. The parser is called once per enumeration, and its result is put in a list, so every
 * rule reuses the same parsed headers. Findings come out grouped by rule, then by header in
 * response order. Because the method is an iterator, nothing runs until the caller enumerates the
 * result.
 */
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.ResponseAnalysis.Rules.CookieRules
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
                // A null response or a null header list yields nothing.
                yield break;
            }

            // This check comes before parsing, so a response is not parsed when no rule is
            // enabled; a rule wrapped in ExclusionsAwareSetCookieRule counts as enabled here even
            // while it is excluded.
            if (!_rules.Any(r => r.Enabled))
            {
                yield break;
            }

            var setCookieHeaders = _cookieParser.ParseSetCookieHeaders(response).ToList();

            if (setCookieHeaders.Count == 0)
            {
                yield break;
            }

            foreach (var rule in _rules)
            {
                foreach (var cookieHeader in setCookieHeaders)
                {
                    var findings = rule.Evaluate(response, cookieHeader);
                    foreach (var finding in findings)
                    {
                        yield return finding;
                    }
                }
            }
        }
    }
}
