/*
 * Serves as the base for per-rule signature checks that run a keyword, a pattern and a
 * custom-searcher evaluator under one time-boxed collection. Configure loads searcher settings
 * into the keyword and pattern evaluators and, behind a configuration flag, installs custom
 * searchers. Subclasses decide through ContainsRequiredExploitCharacters which values are worth
 * scanning, and they may supply custom searchers. Evaluate skips values that fail that check and
 * otherwise returns a result filled in by the evaluators.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Wrappers;

namespace LanlaTra.Protect.Rules.Evaluators
{
    public abstract class SignatureEvaluator
    {
        private readonly TimeBoxedEvaluatorCollection _timeBoxedEvaluatorCollection;
        private readonly KeywordEvaluator _keywordEvaluator;
        private readonly PatternEvaluator _patternEvaluator;
        private readonly CustomSearcherEvaluator _customSearcherEvaluator;

        private readonly IConfiguration _configuration;

        protected SignatureEvaluator(
            string ruleId,
            int attackThreshold,
            IConfiguration configuration,
            IProtectFeaturesEvaluator featuresEvaluator,
            RegexFactory regexFactory)
        {
            _keywordEvaluator = new KeywordEvaluator(ruleId, attackThreshold, featuresEvaluator);

            _patternEvaluator = new PatternEvaluator(ruleId, attackThreshold, featuresEvaluator, regexFactory);

            _customSearcherEvaluator = new CustomSearcherEvaluator(ruleId, attackThreshold);

            _configuration = configuration;

            // List order is run order: keyword, then pattern, then custom searchers, and a true
            // return from one evaluator stops those after it.
            var evaluators = new List<IProtectEvaluator> { _keywordEvaluator, _patternEvaluator, _customSearcherEvaluator };

            _timeBoxedEvaluatorCollection = new TimeBoxedEvaluatorCollection(configuration, new StopwatchWrapFactory(), ruleId, evaluators);
        }

        public void Configure(ProtectSearcherSettings searcherSettings, bool isProbeAnalysis = false)
        {
            _keywordEvaluator.Configure(searcherSettings);

            _patternEvaluator.Configure(searcherSettings, isProbeAnalysis);

            // When the flag is off, SetCustomSearchers is not called at all, so
            // BuildCustomSearchers is never invoked.
            if (_configuration.GetBoolValue("agent.dotnet.secret.protect_enable_custom_searchers"))
            {
                _customSearcherEvaluator.SetCustomSearchers(BuildCustomSearchers());
            }
        }

        internal void RemoveAllPatternsExcept(List<string> ids)
        {
            _patternEvaluator.RemoveAllPatternsExcept(ids);
        }

        /// <summary>
        /// The default returns an empty list; subclasses override it to provide rule-specific
        /// searchers.
        /// </summary>
        protected virtual List<ICustomSearcher> BuildCustomSearchers()
        {
            return new List<ICustomSearcher>();
        }

        protected abstract bool ContainsRequiredExploitCharacters(string value);

        public SignatureEvaluationResult Evaluate(string value, bool isProbeAnalysis = false)
        {
            // A null return, rather than an empty result, signals that the value was skipped
            // before any evaluator ran.
            if (string.IsNullOrEmpty(value) || !ContainsRequiredExploitCharacters(value))
            {
                return null;
            }

            var result = new SignatureEvaluationResult { HasRequiredExploitCharacters = true };
            _timeBoxedEvaluatorCollection.Evaluate(value, result, isProbeAnalysis);
            return result;
        }
    }
}
