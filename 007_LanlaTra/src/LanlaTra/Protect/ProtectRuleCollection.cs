/*
 * Holds the injected protect rules, split by interface, so one rule instance can sit in several
 * lists. Searcher settings reach only input tracing rules. Configure reaches every rule and then
 * the semantic SQL processor.
 */
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Protect.Rules.SqlInjection.Semantic;
using DalteNo.Configurations;
using LanlaTra.Protect.Rules;
using DalteNo.TeamServerMessages.Protect;

namespace LanlaTra.Protect
{
    public class ProtectRuleCollection
    {
        private readonly ISemanticSqlRulesProcessor _semanticSqlRules;
        
        public List<IInputTracingProtectRule> InputTracingRules { get; }

        public List<IRequestListeningProtectRule> RequestListeningRules { get; }

        private List<IConfigurableProtectRule> ConfigurableProtectRules { get; }

        public ProtectRuleCollection(IConfigurableProtectRule[] configurableProtectRules, ISemanticSqlRulesProcessor semanticSqlRules)
        {
            _semanticSqlRules = semanticSqlRules;
            
            // OfType filters by interface, so a rule implementing both interfaces appears in both
            // lists. A rule implementing neither is kept only in the full list.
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

        /// <summary>
        /// ProtectManager calls this on each enabled reconfiguration. Every rule is configured
        /// before the semantic SQL processor.
        /// </summary>
        public void Configure(IConfiguration config)
        {
            foreach (var customRule in ConfigurableProtectRules)
            {
                customRule.Configure();
            }
            
            _semanticSqlRules.Configure();
        }
    }
}
