using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules
{
	/// <summary>
	/// Determines if a web.config file has erroneous authorization rules applied
	/// </summary>
	public class AuthorizationMisorderedRule : IConfigFileRule
	{
		private readonly IConfigVulnerabilityBuilder _builder;


		/// <inheritdoc cref="IRule.Id"/>
		public string Id => "authorization-rules-misordered";

		/// <inheritdoc cref="IConfigFileRule.AppliesToLocations"/>
		public bool AppliesToLocations => true;

		/// <summary>
		/// Creates a new instance of <see cref="AuthorizationMisorderedRule"/>
		/// </summary>
		/// <param name="builder">The builder to use to construct rule findings from evaluation results</param>
		public AuthorizationMisorderedRule(IConfigVulnerabilityBuilder builder)
		{
			_builder = builder;
		}

		/// <inheritdoc cref="IConfigFileRule.Evaluate"/>
		public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
		{
			// Stays null when nothing is found; callers receive null rather than an empty list.
			List<FindingSensors> findings = null;

			/*
			 * https://msdn.microsoft.com/en-us/library/b6x6shw7(v=vs.85).aspx:
			 *     Order is important. ASP.NET FRAMEWORK applies the first authorization rule that applies to the current user, and subsequent rules are ignored.
			 */
			var currentSection = webConfig.GetConfigSection(SectionName.Authorization);
			// A missing section gives a null node, which evaluates as not misordered.
			bool nodeIsMisordered = EvaluateAuthorizationNode(currentSection?.Node);
			if (nodeIsMisordered)
			{
				var addedFinding = _builder.Build(Id, webConfig, currentSection);
				AddFinding(ref findings, addedFinding);
			}

			return findings;
		}

		private static void AddFinding(ref List<FindingSensors> findingList, FindingSensors finding)
		{
			if (findingList == null)
			{
				findingList = new List<FindingSensors>();
			}

			findingList.Add(finding);
		}

		/// <summary>
		/// True only when a deny appears after an allow for users="*"; rules are applied
		/// first-match, so that deny can never be reached.
		/// </summary>
		private static bool EvaluateAuthorizationNode(XmlNode authorizationNode)
		{
			var rules = authorizationNode?.ChildNodes;
			if (rules == null)
			{
				return false;
			}
			bool allowsAllUsers = false;
			// Comments and other non-element children match neither name and are skipped.
			foreach (XmlNode rule in rules)
			{
				if (IsAllowRule(rule))
				{
					var users = GetRuleUserValues(rule);
					// An allow without a users attribute, such as one using only roles, is skipped
					// and does not set the flag.
					if (users == null)
					{
						continue;
					}
					if (users.Any(i => string.Equals("*", i, StringComparison.OrdinalIgnoreCase)))
					{
						allowsAllUsers = true;
					}
					continue;
				}

				if (allowsAllUsers && IsDenyRule(rule))
				{
					return true;
				}
			}

			return false;
		}

		private static bool IsAllowRule(XmlNode rule)
		{
			return string.Equals("allow", rule.Name, StringComparison.OrdinalIgnoreCase);
		}

		private static bool IsDenyRule(XmlNode rule)
		{
			return string.Equals("deny", rule.Name, StringComparison.OrdinalIgnoreCase);
		}

		private static string[] GetRuleUserValues(XmlNode rule)
		{
			var value = rule.SelectSingleNode("@users")?.Value;
			// Entries are split on commas without trimming, so "a, *" yields " *", which does not
			// equal "*".
			return value?.Split(',');
		}
	}
}
