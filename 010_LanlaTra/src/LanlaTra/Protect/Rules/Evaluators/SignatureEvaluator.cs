using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Wrappers;

namespace LanlaTra.Protect.Rules.Evaluators
{
    /// <summary>
    ///  A base class for combining the actual string <see href="IProtectEvaluator"/> into a single processor. <br />
    ///  Encapsulates the intermediate logic of evaluating a value against the types of <see href="IProtectEvaluator"/>
    ///  we support.
    /// </summary>
    public abstract class SignatureEvaluator
    {
        /// <summary>
        /// Inner evaluator that handles callbacks for Keywords and caching tasks in the background.
        /// </summary>
        private readonly TimeBoxedEvaluatorCollection _timeBoxedEvaluatorCollection;

        /// <summary>
        /// Implements string based keyword evaluation. 
        /// </summary>
        private readonly KeywordEvaluator _keywordEvaluator;

        /// <summary>
        /// Implements regular expression pattern evaluation of a supplied string.
        /// </summary>
        private readonly PatternEvaluator _patternEvaluator;

        /// <summary>
        /// Implements custom string searcher evaluation of a supplied string.
        /// </summary>
        private readonly CustomSearcherEvaluator _customSearcherEvaluator;

        /// <summary>
        /// The agent runtime configuration interface.
        /// </summary>
        private readonly IConfiguration _configuration;
        
        /// <summary>
        /// Checks the value against the required set of exploit characters that must be present to even bother to try
        /// and match the value against any defined patterns or keywords.
        /// </summary>
        /// <returns>true if all required characters are present. Default value is true.</returns>
        protected abstract bool ContainsRequiredExploitCharacters(string value);

        /// <summary>
        /// Initializes a new <see cref="SignatureEvaluator"/> instance<br />
        /// </summary>
        protected SignatureEvaluator(string ruleId, int attackThreshold, IConfiguration configuration,  IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory)
        {
            // These three evaluators are kept as fields because Configure reaches them directly
            // after construction.
            _keywordEvaluator = new KeywordEvaluator(ruleId, attackThreshold, featuresEvaluator);
            _patternEvaluator = new PatternEvaluator(ruleId, attackThreshold, featuresEvaluator, regexFactory);
            _customSearcherEvaluator = new CustomSearcherEvaluator(ruleId, attackThreshold);
            _configuration = configuration;

            // List order is evaluation order: keywords, then patterns, then custom searchers. An
            // evaluator that asks to stop skips all later ones.
            var evaluators = new List<IProtectEvaluator>
            {
                _keywordEvaluator,
                _patternEvaluator,
                _customSearcherEvaluator,
            };
            // The collection keeps this same list, so later Configure calls on the evaluators take
            // effect without rebuilding it.
            _timeBoxedEvaluatorCollection = new TimeBoxedEvaluatorCollection(configuration, new StopwatchWrapFactory(), ruleId, evaluators);
        }

        /// <summary>
        /// Configure individual rule settings
        /// </summary>
        /// <param name="searcherSettings">A <see cref="ProtectSearcherSettings"/> searcher settings object</param>
        /// <param name="isProbeAnalysis">True when IAST is running in probe analysis mode</param>
        public void Configure(ProtectSearcherSettings searcherSettings, bool isProbeAnalysis = false)
        {
            _keywordEvaluator.Configure(searcherSettings);
            _patternEvaluator.Configure(searcherSettings, isProbeAnalysis);
            // Custom searchers are only installed while this flag is on; turning it off later
            // leaves any previously set searchers in place.
            if (_configuration.GetBoolValue("agent.dotnet.secret.protect_enable_custom_searchers"))
            {
                // Subclasses supply searchers through BuildCustomSearchers; the base returns an
                // empty list, so rules without them get none.
                _customSearcherEvaluator.SetCustomSearchers(BuildCustomSearchers());
            }
        }

        /// <summary>
        /// Development/testing API to remove all the configured patterns leaving just the patterns by id.
        /// </summary>
        /// <param name="ids">A list of pattern ids to leave</param>
        internal void RemoveAllPatternsExcept(List<string> ids)
        {
            // The null-conditional only guards a missing field; the constructor always sets it.
            _patternEvaluator?.RemoveAllPatternsExcept(ids);
        }

        /// <summary>
        /// Builds custom pattern searchers for individual rules that support it
        /// </summary>
        protected virtual List<ICustomSearcher> BuildCustomSearchers() 
        {
            return new List<ICustomSearcher>();
        }

        /// <summary>
        /// Tests the string value with our ammunition. 
        /// </summary>
        /// <returns>
        /// The evaluated result inside a <see cref="SignatureEvaluationResult"/> instance. This will return null if we
        /// cannot perform the evaluation.
        /// </returns>
        public SignatureEvaluationResult Evaluate(string value, bool isProbeAnalysis = false)
        {
            // Null, empty, or values lacking the rule's required characters return null rather
            // than an empty result, so callers must tell "not evaluated" apart from "no match".
            if (string.IsNullOrEmpty(value) || (!ContainsRequiredExploitCharacters(value)))
            {
                return null;
            }
            
            // Any returned result already implies the required characters were present; the
            // evaluators then fill in the rest.
            var result = new SignatureEvaluationResult
            {
                HasRequiredExploitCharacters = true,
            };

            // This call may stop early on the rule deadline, in which case the result holds only
            // what finished in time.
            _timeBoxedEvaluatorCollection.Evaluate(value, result, isProbeAnalysis);
            return result;
        }
    }
}
