/*
 * Abstract base for scanning input for one rule. A subclass supplies a cheap character pre-check,
 * and values that pass it go to a time-boxed collection that runs keyword, pattern and
 * custom-searcher evaluators in that order. Configure loads searcher settings into the keyword and
 * pattern evaluators and has to run before Evaluate can find anything. Custom searchers are added
 * only when the configuration flag is on.
 */
using DalteNo.Configurations;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Wrappers;
using System.Collections.Generic;

namespace LanlaTra.Product.Protect.Rules.Evaluators
{
    public abstract class SignatureEvaluator
    {
        private readonly TimeBoxedEvaluatorCollection _timeBoxedEvaluatorCollection;
        private readonly KeywordEvaluator _keywordEvaluator;
        private readonly PatternEvaluator _patternEvaluator;
        private readonly CustomSearcherEvaluator _customSearcherEvaluator;
        private readonly IConfiguration _configuration;

        protected abstract bool ContainsRequiredExploitCharacters(string value);

        protected SignatureEvaluator(string ruleId, int attackThreshold, IConfiguration configuration,
            IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory)
        {
            _keywordEvaluator = new KeywordEvaluator(ruleId, attackThreshold, featuresEvaluator);
            _patternEvaluator = new PatternEvaluator(ruleId, attackThreshold, featuresEvaluator, regexFactory);
            _customSearcherEvaluator = new CustomSearcherEvaluator(ruleId, attackThreshold);

            _configuration = configuration;

            // List order sets evaluation order, and the collection stops at the first evaluator
            // that returns true.
            var evaluators = new List<IProtectEvaluator>
            {
                _keywordEvaluator,
                _patternEvaluator,
                _customSearcherEvaluator,
            };

            _timeBoxedEvaluatorCollection = new TimeBoxedEvaluatorCollection(configuration, new StopwatchWrapFactory(), ruleId, evaluators);
        }

        public void Configure(ProtectSearcherSettings searcherSettings, bool isProbeAnalysis = false)
        {
            _keywordEvaluator.Configure(searcherSettings);
            _patternEvaluator.Configure(searcherSettings, isProbeAnalysis);

            if (_configuration.GetBoolValue("agent.dotnet.secret.protect_enable_custom_searchers"))
            {
                _customSearcherEvaluator.SetCustomSearchers(BuildCustomSearchers());
            }
        }

        /// <summary>
        /// Only the pattern evaluator is narrowed; keyword and custom searchers stay as configured.
        /// </summary>
        internal void RemoveAllPatternsExcept(List<string> ids)
        {
            _patternEvaluator.RemoveAllPatternsExcept(ids);
        }

        /// <summary>
        /// The default supplies no custom searchers; subclasses override this to add them.
        /// </summary>
        protected virtual List<ICustomSearcher> BuildCustomSearchers()
        {
            return new List<ICustomSearcher>();
        }

        public SignatureEvaluationResult Evaluate(string value, bool isProbeAnalysis = false)
        {
            // Null means the value was skipped because it was empty or lacked the required
            // characters. A non-null result always has HasRequiredExploitCharacters set, even when
            // no evaluator matched.
            if (string.IsNullOrEmpty(value) || !ContainsRequiredExploitCharacters(value))
            {
                return null;
            }

            var result = new SignatureEvaluationResult
            {
                HasRequiredExploitCharacters = true,
            };

            _timeBoxedEvaluatorCollection.Evaluate(value, result, isProbeAnalysis);

            return result;
        }
    }
}
