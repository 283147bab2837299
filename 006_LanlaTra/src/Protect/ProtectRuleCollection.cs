/*
 * Builds the rule lists from one array of configurable rules by filtering on the interfaces each
 * rule implements, so a rule implementing several interfaces appears in several lists. Searcher
 * settings reach only the input tracing rules. Configure passes configuration to every rule in the
 * array and then to the SQL semantic rules processor.
 */
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Protect.Rules;
using LanlaTra.Protect.Rules.SqlInjection.Semantic;
using LanlaTra.Protect.Rules.Xss;

namespace LanlaTra.Protect
{
    public class ProtectRuleCollection
    {
        private readonly XssInputTracingProtectRule _xssRule;
        private readonly ISqlSemanticRulesProcessor _sqlSemanticRules;

        public List<IInputTracingProtectRule> InputTracingRules { get; }
        public List<IRequestListeningProtectRule> RequestListeningRules { get; }
        private List<IConfigurableProtectRule> ConfigurableProtectRules { get; }

        public ProtectRuleCollection(IConfigurableProtectRule[] configurableProtectRules, ISqlSemanticRulesProcessor sqlSemanticRules)
        {
            // SingleOrDefault gives null when no XSS rule is supplied and throws
            // InvalidOperationException when the array holds more than one.
            _xssRule = configurableProtectRules.OfType<XssInputTracingProtectRule>().SingleOrDefault();
            _sqlSemanticRules = sqlSemanticRules;

            InputTracingRules = configurableProtectRules.OfType<IInputTracingProtectRule>().ToList();
            RequestListeningRules = configurableProtectRules.OfType<IRequestListeningProtectRule>().ToList();
            ConfigurableProtectRules = configurableProtectRules.ToList();
        }

        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            foreach (var inputTracingRule in InputTracingRules)
            {
                inputTracingRule.ConfigureSearchers(searcherSettings);
            }
        }

        /// <summary>
        /// Every rule in the original array is configured, in array order, before the SQL semantic
        /// rules processor.
        /// </summary>
        public void Configure(IConfiguration config, AppCreationSettings appSettings)
        {
            foreach (var configurableRule in ConfigurableProtectRules)
            {
                configurableRule.Configure(config, appSettings);
            }

            _sqlSemanticRules.Configure(appSettings);
        }

        /// <summary>
        /// Constant false regardless of which rules are loaded.
        /// </summary>
        public bool NeedsToAnalyzeFullResponses()
        {
            return false;
        }
    }
}
