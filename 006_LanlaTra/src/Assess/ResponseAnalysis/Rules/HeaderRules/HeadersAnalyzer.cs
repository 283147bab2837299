/*
 * Lazily runs every header rule against a response and streams their findings one after another in
 * the order the rules were supplied.
 */
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.ResponseAnalysis.Rules.HeaderRules
{
	/// <summary>
	/// This class runs all the header rules against the response.
	/// </summary>
	public class HeadersAnalyzer : IHeadersAnalyzer
	{
		private readonly IEnumerable<IHeaderRule> _rules;

		public HeadersAnalyzer(IEnumerable<IHeaderRule> rules)
		{
			_rules = rules;
		}

		public IEnumerable<FindingSensors> Analyze(ResponseDefinition response)
		{
			// A null response or a null header list yields nothing, as does an empty header list.
			if (response?.ResponseHeaders != null)
			{
				if (response.ResponseHeaders.Count == 0)
				{
					yield break;
				}

				// Avoids looping when every rule is disabled; each rule still checks its own
				// enabled state during evaluation.
				if (!_rules.Any(r => r.Enabled))
				{
					yield break;
				}

				foreach (var rule in _rules)
				{
					var findings = rule.Evaluate(response);
					foreach (var finding in findings)
					{
						yield return finding;
					}
				}
			}
		}
	}
}
