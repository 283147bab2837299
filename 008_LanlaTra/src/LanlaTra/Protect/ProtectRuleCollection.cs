/*
 * Sorts the injected protect rules by capability. The constructor filters one rule array by
 * interface into input-tracing and request-listening lists and keeps the whole array for
 * configuration. ConfigureSearchers reaches only the input-tracing rules. Configure reaches every
 * rule and then the semantic SQL processor.
 */
using DalteNo.Configurations;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Protect.Rules;
using LanlaTra.Protect.Rules.SqlInjection.Semantic;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Protect
{
	public class ProtectRuleCollection
	{
		public List<IInputTracingProtectRule> InputTracingRules { get; }
		public List<IRequestListeningProtectRule> RequestListeningRules { get; }
		private List<IConfigurableProtectRule> ConfigurableProtectRules { get; }

		private readonly ISemanticSqlRulesProcessor _semanticSqlRules;

		public ProtectRuleCollection(IConfigurableProtectRule[] configurableProtectRules, ISemanticSqlRulesProcessor semanticSqlRules)
		{
			_semanticSqlRules = semanticSqlRules;
			// A rule that implements both interfaces appears in both lists. The lists keep the
			// order of the injected array.
			InputTracingRules = configurableProtectRules.OfType<IInputTracingProtectRule>().ToList();
			RequestListeningRules = configurableProtectRules.OfType<IRequestListeningProtectRule>().ToList();
			ConfigurableProtectRules = configurableProtectRules.ToList();
		}

		public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
		{
			foreach (var rule in InputTracingRules)
			{
				rule.ConfigureSearchers(searcherSettings);
			}
		}

		public void Configure(IConfiguration config)
		{
			// Every rule is configured before the semantic SQL processor.
			foreach (var rule in ConfigurableProtectRules)
			{
				rule.Configure();
			}
			_semanticSqlRules.Configure();
		}
	}
}
