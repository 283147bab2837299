using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Wrappers;

namespace LanlaTra.Protect.Rules.Evaluators
{
    /// <summary>
    /// The abstract base evaluator for signature based rules
    /// </summary>
    public abstract class SignatureEvaluator
    {
        /// <summary>
        /// Runs keyword, pattern and custom searcher evaluators in that order under one total
        /// deadline.
        /// </summary>
        private readonly TimeBoxedEvaluatorCollection timedEvaluators;

        private readonly KeywordEvaluator keywordEvaluator;
        private readonly PatternEvaluator patternEvaluator;
        private readonly CustomSearcherEvaluator customSearcherEvaluator;
        private readonly IConfiguration configuration;

        protected SignatureEvaluator(
            string ruleId,
            int attackThreshold,
            IConfiguration configuration,
            IProtectFeaturesEvaluator featuresEvaluator,
    RegexFactory regexFactory)
        {
            // The three evaluators share the rule id and threshold, so their scores add up in one
            // result.
            keywordEvaluator = new KeywordEvaluator(ruleId, attackThreshold, featuresEvaluator);
            patternEvaluator = new PatternEvaluator(ruleId, attackThreshold, featuresEvaluator, regexFactory);
            customSearcherEvaluator = new CustomSearcherEvaluator(ruleId, attackThreshold);
            this.configuration = configuration;
            var evaluators = new List<IProtectEvaluator>() { keywordEvaluator, patternEvaluator, customSearcherEvaluator, };
            timedEvaluators = new TimeBoxedEvaluatorCollection(configuration, new StopwatchFactory(), ruleId, evaluators);
        }

        public void Configure(ProtectSearcherSettings searcherSettings)
        {
            keywordEvaluator.Configure(searcherSettings);
            patternEvaluator.Configure(searcherSettings);
            // Custom searchers are only installed when this setting is on at configure time;
            // otherwise the custom evaluator keeps whatever searchers it had.
            if (configuration.GetBoolValue("agent.dotnet.secret.protect_enable_custom_searchers"))
            {
                customSearcherEvaluator.SetCustomSearchers(BuildCustomSearchers());
            }
        }

        internal void RemoveAllPatternsExcept(List<string> ids)
        {
            patternEvaluator.RemoveAllPatternsExcept(ids);
        }

        /// <summary>
        /// Called during Configure to build a list of custom searchers that are to be run as part of rule evaluation
        /// </summary>
        /// <returns></returns>
        protected virtual List<ICustomSearcher> BuildCustomSearchers()
        {
            // Base evaluator base builds an empty list
            return new List<ICustomSearcher>();
        }

        /// <summary>
        /// Evaluates a string to see whether or it is a potential attack.
        /// Implementors should insure this does not throw an exception.
        /// </summary>
        /// <param name="value">The string to evaluate.</param>
        /// <returns></returns>
        public SignatureEvaluationResult Evaluate(string value)
        {
            // A cheap pre-check; values without the characters an exploit needs skip all
            // searchers.
            bool containsRequiredExploitCharacters = ContainsRequiredExploitCharacters(value);

            if (!containsRequiredExploitCharacters)
            {
                // Null means the value was not checked, which is distinct from a result with no
                // matches.
                return null;
            }

            var result = new SignatureEvaluationResult
            {
                HasRequiredExploitCharacters = true
            };

            timedEvaluators.Evaluate(value, result);

            return result;
        }

        /// <summary>
        /// Abstract method called by the Evaluate method to determine if a string needs to be put through keyword and pattern checking.
        /// Implementors should insure this does not throw an exception.
        /// </summary>
        /// <param name="value">The string to evaluate.</param>
        /// <returns></returns>
        protected abstract bool ContainsRequiredExploitCharacters(string value);
    }
}
