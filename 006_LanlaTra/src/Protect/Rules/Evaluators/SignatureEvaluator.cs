/*
 * Bundles one rule's keyword, pattern and custom-searcher evaluators and runs them, in that order,
 * under the time budget held by a TimeBoxedEvaluatorCollection. Subclasses supply the
 * exploit-character pre-check and may supply custom searchers. Configure must be called with
 * searcher settings before evaluation can find matches. Custom searchers are loaded only when the
 * matching configuration flag is set.
 */
using DalteNo.Configurations;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Wrappers;
using System.Collections.Generic;

namespace LanlaTra.Protect.Rules.Evaluators
{
    /// <summary>
    /// A signature evaluation has 2 steps:
    /// 1. Does the received input contain the required exploit characters configured for the rule.
    /// 2. If yes, run the keyword, pattern and custom searcher evaluators.
    /// </summary>
    public abstract class SignatureEvaluator
    {
        private readonly TimeBoxedEvaluatorCollection _timeBoxedEvaluatorCollection;
        private readonly KeywordEvaluator _keywordEvaluator;
        private readonly PatternEvaluator _patternEvaluator;
        private readonly CustomSearcherEvaluator _customSearcherEvaluator;
        private readonly IConfiguration _configuration;

        /// <summary>
        /// Returning false here makes Evaluate return null, so no evaluator runs for that input.
        /// </summary>
        protected abstract bool ContainsRequiredExploitCharacters(string value);

        protected SignatureEvaluator(string ruleId, int attackThreshold, IConfiguration configuration, IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory)
        {
            _keywordEvaluator = new KeywordEvaluator(ruleId, attackThreshold, featuresEvaluator);
            _patternEvaluator = new PatternEvaluator(ruleId, attackThreshold, featuresEvaluator,regexFactory);
            _customSearcherEvaluator = new CustomSearcherEvaluator(ruleId, attackThreshold);
            _configuration = configuration;

            // The order of this list is the run order, so a threshold reached by keywords skips
            // patterns and custom searchers.
            var evaluators = new List<IProtectEvaluator>
            {
                _keywordEvaluator,
                _patternEvaluator,
                _customSearcherEvaluator,
            };
            _timeBoxedEvaluatorCollection = new TimeBoxedEvaluatorCollection(configuration, new StopwatchFactory(), ruleId, evaluators);
        }

        public void Configure(ProtectSearcherSettings searcherSettings)
        {
            _keywordEvaluator.Configure(searcherSettings);
            _patternEvaluator.Configure(searcherSettings);
            // The flag is read on each Configure call; when it is off, SetCustomSearchers is not
            // called at all.
            if (_configuration.GetBoolValue("agent.dotnet.secret.protect_enable_custom_searchers"))
            {
                _customSearcherEvaluator.SetCustomSearchers(BuildCustomSearchers());
            }
        }

        internal void RemoveAllPatternsExcept(List<string> ids)
        {
            _patternEvaluator.RemoveAllPatternsExcept(ids);
        }

        protected virtual List<ICustomSearcher> BuildCustomSearchers()
        {
            return new List<ICustomSearcher>();
        }

        public SignatureEvaluationResult Evaluate(string value)
        {
            bool hasRequiredExploitCharacters = ContainsRequiredExploitCharacters(value);

            if (!hasRequiredExploitCharacters)
            {
                // Callers must tell this null, meaning the pre-check failed, apart from a result
                // that simply has no matches.
                return null;
            }

            var evaluationResult = new SignatureEvaluationResult
            {
                HasRequiredExploitCharacters = true
            };
            // The collection fills evaluationResult in place and returns nothing.
            _timeBoxedEvaluatorCollection.Evaluate(value, evaluationResult);
            return evaluationResult;
        }

    }
}
