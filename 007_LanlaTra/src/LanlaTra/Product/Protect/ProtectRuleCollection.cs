/*
 * Collects the injected protect rules and passes configuration out to them. The constructor keeps
 * every rule for Configure. It also builds two filtered views: input-tracing rules wrapped by the
 * factory, and request-listening rules left as they are. Configure then reaches every rule and the
 * semantic SQL processor, while ConfigureSearchers reaches only the wrapped input-tracing rules.
 */
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Product.Protect.Rules;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic;
using DalteNo.Configurations;
using System.Collections.Generic;
using System.Linq;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace LanlaTra.Product.Protect
{
    public class ProtectRuleCollection
    {
        private readonly ISemanticSqlRulesProcessor _semanticSqlRules;

        public List<IInputTracingProtectRule> InputTracingRules { get; }
        public List<IRequestListeningProtectRule> RequestListeningRules { get; }

        private List<IConfigurableProtectRule> ConfigurableProtectRules { get; }

        public ProtectRuleCollection(
            IEnumerable<IConfigurableProtectRule> configurableProtectRules,
            ISemanticSqlRulesProcessor semanticSqlRules,
            IWrappedInputTracingProtectRuleFactory wrappedInputTracingProtectRuleFactory)
        {
            _semanticSqlRules = semanticSqlRules;
            ConfigurableProtectRules = configurableProtectRules.ToList();

            // Each input-tracing rule is replaced by the wrapper the factory returns, so this list
            // holds wrappers rather than the instances in ConfigurableProtectRules; a rule
            // implementing both interfaces appears here and in RequestListeningRules.
            InputTracingRules = configurableProtectRules
                .OfType<IInputTracingProtectRule>()
                .Select(rule => wrappedInputTracingProtectRuleFactory.Create(rule))
                .ToList();

            RequestListeningRules = configurableProtectRules
                .OfType<IRequestListeningProtectRule>()
                .ToList();
        }

        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            // Searcher settings reach only the input-tracing wrappers, so request-listening-only
            // rules never receive them.
            foreach (var rule in InputTracingRules)
            {
                rule.ConfigureSearchers(searcherSettings);
            }
        }

        public void Configure(IConfiguration config)
        {
            foreach (var rule in ConfigurableProtectRules)
            {
                rule.Configure();
            }
            // The semantic SQL processor sits outside the rule list and is configured after every
            // rule has been.
            _semanticSqlRules.Configure();
        }
    }
}
