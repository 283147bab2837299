/*
 * Holds the protect rules and exposes filtered views of them: input-tracing and request-listening
 * lists are taken from the same injected array, and the full list is kept for configuration.
 * ConfigureSearchers only reaches input-tracing rules, while Configure configures every rule and
 * then the semantic SQL processor.
 */
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Protect.AntiAutomation.BotBlocking.UaParsing;
using LanlaTra.Protect.Rules;
using LanlaTra.Protect.Rules.SqlInjection.Semantic;

namespace LanlaTra.Protect
{
    public class ProtectRuleCollection
    {
        public List<IInputTracingProtectRule> InputTracingRules { get; }
        public List<IRequestListeningProtectRule> RequestListeningRules { get; }
        private readonly ISemanticSqlRulesProcessor _semanticSqlRules;
        private List<IConfigurableProtectRule> ConfigurableProtectRules { get; }

        public ProtectRuleCollection(
            IConfigurableProtectRule[] configurableProtectRules,
            ISemanticSqlRulesProcessor semanticSqlRules)
        {
            _semanticSqlRules = semanticSqlRules;
            // A rule implementing both interfaces appears, as the same instance, in both lists as
            // well as in ConfigurableProtectRules.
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
        /// Configure all cartridges (includes updating rule settings)
        /// </summary>
        public void Configure(IConfiguration config)
        {
            // Every rule is configured before the semantic processor runs, since that processor
            // reads the rules' allowed values.
            foreach (IConfigurableProtectRule rule in ConfigurableProtectRules)
            {
                rule.Configure();
            }

            // Semantic rules must use allowed values to pre-process; configure these last
            _semanticSqlRules.Configure();
        }
    }
}
