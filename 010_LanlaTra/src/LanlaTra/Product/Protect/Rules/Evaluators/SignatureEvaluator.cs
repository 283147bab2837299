using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Wrappers;

namespace LanlaTra.Product.Protect.Rules.Evaluators
{
    /// <summary>
    /// Base class responsible for taking a particular
    /// input and outputting whether or not that input
    /// is suspected to be an attack (or if it is an
    /// attack).
    ///
    /// A SignatureEvaluator has at least 3 general strategies
    /// for evaluating the input and those strategies are
    /// customized for the particular vulnerability/rule the
    /// evaluator is representing.
    ///
    /// The 3 strategies are:
    ///
    /// 1) BlackListEvaluator (absolute list of keywords
    /// whose presence indicates an attack)
    ///
    /// this one is implemented by checking whether
    /// or not an input string contains a value in the list.
    /// If the string contains one of the values then we're
    /// dealing with an attack.
    ///
    /// 2) Regex pattern evaluator (a list of rules expressed
    /// as Regular Expressions that can trigger on certain patterns)
    ///
    /// this one is implemented by building a big regex using,
    /// additional negative lookahead clauses to eliminate
    /// false positives. Using the "match.Success" we can
    /// determine if an attack is happening.
    ///
    /// 3) CustomSearcher - custom code that searches for bad stuff.
    /// When we don't have something else we can leverage or don't think
    /// the other two approaches are not appropriate, we can handle things
    /// here.
    ///
    /// Any of these evaluators can trigger the counter to get us to
    /// an attack value.
    ///
    /// The returned value is an
    /// @SignatureEvaluationResult
    /// which indicates if the regular expression "had the right characters"
    /// and what the usage counters for that particular vulnerability/rule is.
    ///
    /// It's hard to decipher, but the "keyword" returned is the thing that we
    /// matched
    /// </summary>
    public abstract class SignatureEvaluator
    {
        // Runs the searches in this class. The first searcher to find a match will abort the rest of the searches
        private readonly TimeBoxedEvaluatorCollection _timeBoxedEvaluatorCollection;
        /// <summary>
        /// These three are kept as fields as well as in the collection so Configure can reach each
        /// one individually.
        /// </summary>
        private readonly KeywordEvaluator _keywordEvaluator;
        private readonly PatternEvaluator _patternEvaluator;
        private readonly CustomSearcherEvaluator _customSearcherEvaluator;
        private readonly IConfiguration _configuration;

        /// <summary>
        /// Every signature evaluator has a way of determining whether or not
        /// the exploit characters are contained in the string / value. The
        /// string itself isn't required to be an actual attack, it just needs
        /// to "have to" to meet the requirement of being evaluated.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        protected abstract bool ContainsRequiredExploitCharacters(string value);

        /// <summary>
        /// Sets up all the various evaluator components include the
        /// regex pattern, keyword and custom components.
        /// </summary>
        /// <param name="ruleId"></param>
        /// <param name="attackThreshold"></param>
        /// <param name="configuration"></param>
        /// <param name="featuresEvaluator"></param>
        /// <param name="regexFactory"></param>
        protected SignatureEvaluator(string ruleId, int attackThreshold, IConfiguration configuration, IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory)
        {
            // Every evaluator gets the same ruleId and attackThreshold, so each one counts toward
            // the same attack value for this rule.
            _keywordEvaluator = new KeywordEvaluator(ruleId, attackThreshold, featuresEvaluator);
            _patternEvaluator = new PatternEvaluator(ruleId, attackThreshold, featuresEvaluator, regexFactory);
            _customSearcherEvaluator = new CustomSearcherEvaluator(ruleId, attackThreshold);

            // This order is the search order: keywords run first, then patterns, then custom
            // searchers, and the first that succeeds stops the rest.
            var evaluators = new List<IProtectEvaluator>
            {
                _keywordEvaluator,
                _patternEvaluator,
                _customSearcherEvaluator
            };

            // A real stopwatch factory is supplied here; the collection also subscribes to config
            // changes and is never disposed from this class.
            _timeBoxedEvaluatorCollection = new TimeBoxedEvaluatorCollection(configuration, new StopwatchWrapFactory(), ruleId, evaluators);
            _configuration = configuration;
        }

        /// <summary>
        /// Ability to push configuration into the evaluator strategies.
        /// </summary>
        /// <param name="searcherSettings"></param>
        /// <param name="isProbeAnalysis"></param>
        public void Configure(ProtectSearcherSettings searcherSettings, bool isProbeAnalysis = false)
        {
            _keywordEvaluator.Configure(searcherSettings);
            // isProbeAnalysis is passed only to the pattern evaluator, which selects the matching
            // regex deadline from RegexFactory.
            _patternEvaluator.Configure(searcherSettings, isProbeAnalysis);

            // If the custom searchers are disabled, no need to build the searchers
            if (_configuration.GetBoolValue("agent.dotnet.secret.protect_enable_custom_searchers"))
            {
                // When the flag is off, SetCustomSearchers is never called, so the custom searcher
                // keeps whatever list it had before.
                _customSearcherEvaluator.SetCustomSearchers(BuildCustomSearchers());
            }
        }

        /// <summary>
        /// Removes all patterns except for provided list of ids
        /// </summary>
        /// <param name="ids"></param>
        internal void RemoveAllPatternsExcept(List<string> ids)
        {
            // Only pattern rules are filtered; keyword and custom searchers are left untouched.
            _patternEvaluator.RemoveAllPatternsExcept(ids);
        }

        /// <summary>
        ///  Used when we feel it isn't worthwhile to do any additional post processing besides Evaluate+CustomSearchers
        /// </summary>
        protected virtual List<ICustomSearcher> BuildCustomSearchers()
        {
            // Returns a new empty list by default, so a subclass that does not override this adds
            // no custom searchers.
            return new List<ICustomSearcher>();
        }

        /// <summary>
        /// Core work method that does a number of things in the evaluation
        /// pipeline.
        ///
        /// 1) Determines if the value contains the required characters
        /// for an attack (like <BLAH> for XSS or quotes for SQLi, for example)
        /// 2) Gives the blacklist im it's shot and validates by reducing the
        /// potential attack footprint
        /// 3) Runs the regex evaluator and if it's a valid attack, invokes
        /// post processors - mostly used for custom hacks to remove false
        /// positives in specific circumstances
        /// </summary>
        /// <param name="value"></param>
        /// <returns> </returns>
        public SignatureEvaluationResult Evaluate(string value, bool isProbeAnalysis = false)
        {
            // Null means no evaluation took place, which is distinct from a result that ran and
            // found nothing; callers have to handle both cases.
            if (string.IsNullOrEmpty(value) || !ContainsRequiredExploitCharacters(value))
            {
                return null;
            }

            // HasRequiredExploitCharacters is set before the searches begin, so it remains true
            // even when the time box stops them early.
            var result = new SignatureEvaluationResult { HasRequiredExploitCharacters = true };
            _timeBoxedEvaluatorCollection.Evaluate(value, result, isProbeAnalysis);
            return result;
        }
    }
}
