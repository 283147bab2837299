/*
 * Sorts one set of configurable Protect rules into the lists that callers iterate: rules that
 * trace input are each wrapped by the injected factory, while rules that listen to requests are
 * kept as they are. The full set is also kept so that configuration reaches every rule. A rule
 * that implements both interfaces appears in both lists, in wrapped form only in the input tracing
 * list. The semantic SQL processor is held apart and is configured after all the rules.
 */
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic;
using LanlaTra.Product.Protect.Rules;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages.Protect;

namespace LanlaTra.Product.Protect
{
    public class ProtectRuleCollection
    {
        private readonly ISemanticSqlRulesProcessor _semanticSqlRules;

        public List<IInputTracingProtectRule> InputTracingRules { get; }
        public List<IRequestListeningProtectRule> RequestListeningRules { get; }

        private List<IConfigurableProtectRule> ConfigurableProtectRules { get; }

        /// <summary>
        /// Constructor
        /// </summary>
        public ProtectRuleCollection(
            IEnumerable<IConfigurableProtectRule> configurableProtectRules,
            ISemanticSqlRulesProcessor semanticSqlRules,
            IWrappedInputTracingProtectRuleFactory wrappedInputTracingProtectRuleFactory)
        {
            _semanticSqlRules = semanticSqlRules;

            // Each matching rule goes through the factory, so callers of InputTracingRules get the
            // factory's wrappers rather than the rule objects themselves.
            InputTracingRules = configurableProtectRules
                .OfType<IInputTracingProtectRule>()
                .Select(rule => wrappedInputTracingProtectRuleFactory.Create(rule))
                .ToList();

            RequestListeningRules = configurableProtectRules.OfType<IRequestListeningProtectRule>().ToList();

            // Holds every supplied rule, whatever other interfaces it has, so Configure reaches
            // rules that are in neither public list.
            ConfigurableProtectRules = configurableProtectRules.ToList();
        }

        /// <summary>
        /// Configures the searchers of each input tracing rule
        /// </summary>
        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            // The searcher settings go to the wrapped rules, so the wrapper's ConfigureSearchers
            // is the one called.
            foreach (var rule in InputTracingRules)
            {
                rule.ConfigureSearchers(searcherSettings);
            }
        }

        /// <summary>
        /// Calls Configure() on all configurable Protect rules
        /// </summary>
        public void Configure(IConfiguration config)
        {
            // Every rule is configured first, in the order it was supplied, and the semantic SQL
            // processor comes after all of them.
            foreach (var rule in ConfigurableProtectRules)
            {
                rule.Configure();
            }

            // The SQL rule has extra config
            _semanticSqlRules.Configure();
        }
    }
}
