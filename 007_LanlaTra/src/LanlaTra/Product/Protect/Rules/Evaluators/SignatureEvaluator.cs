/*
 * Base for scanning one rule's input values. It builds a keyword, a pattern and a custom-searcher
 * evaluator and runs them in that order through a TimeBoxedEvaluatorCollection. Configure loads
 * searcher settings into the keyword and pattern evaluators, and loads custom searchers only when
 * a configuration flag is on. Evaluate first asks the subclass whether the value holds the
 * characters an exploit needs and skips every evaluator when it does not.
 */
namespace LanlaTra.Product.Protect.Rules.Evaluators
{
    using System.Collections.Generic;
    using Common.Configurations;
    using Common.Logs;
    using Common.TeamServerMessages.Protect;
    using Common.Wrappers;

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
            RegexFactory regexFactory )
        {
            _keywordEvaluator = new KeywordEvaluator( ruleId, attackThreshold, featuresEvaluator );

            _patternEvaluator = new PatternEvaluator(
                ruleId,
                attackThreshold,
                featuresEvaluator,
                regexFactory );

            _customSearcherEvaluator = new CustomSearcherEvaluator( ruleId, attackThreshold );

            // List order is run order: the collection stops at the first evaluator that reports it
            // finished, so later evaluators may never run.
            var evaluators = new List<IProtectEvaluator>
            {
                _keywordEvaluator,
                _patternEvaluator,
                _customSearcherEvaluator
            };

            _timeBoxedEvaluatorCollection =
                new TimeBoxedEvaluatorCollection(
                    configuration,
                    new StopwatchWrapFactory(),
                    ruleId,
                    evaluators );

            _configuration = configuration;
        }

        public void Configure( ProtectSearcherSettings searcherSettings, bool isProbeAnalysis = false )
        {
            _keywordEvaluator.Configure( searcherSettings );

            _patternEvaluator.Configure( searcherSettings, isProbeAnalysis );

            // The flag is read on each Configure call, and when it is off SetCustomSearchers is
            // not called at all.
            if ( _configuration.GetBoolValue( "agent.dotnet.secret.protect_enable_custom_searchers" ) )
            {
                _customSearcherEvaluator.SetCustomSearchers( BuildCustomSearchers() );
            }
        }

        internal void RemoveAllPatternsExcept( List<string> ids )
        {
            _patternEvaluator.RemoveAllPatternsExcept( ids );
        }

        /// <summary>
        /// Subclasses override this to supply rule-specific searchers; the default is an empty
        /// list.
        /// </summary>
        protected virtual List<ICustomSearcher> BuildCustomSearchers()
        {
            return new List<ICustomSearcher>();
        }

        /// <summary>
        /// Implemented per rule; returning false makes Evaluate return null without running any
        /// evaluator.
        /// </summary>
        protected abstract bool ContainsRequiredExploitCharacters( string value );

        public SignatureEvaluationResult Evaluate( string value, bool isProbeAnalysis = false )
        {
            // Null or empty input yields null, the same result as input lacking the required
            // characters, so callers cannot tell the two cases apart.
            if ( string.IsNullOrEmpty( value ) )
            {
                return null;
            }

            // Optimization: If a rule requires a set of characters within an input value to
            // trigger an attack (e.g. a semicolon) then we don't need to invoke any evaluators
            // on the input value unless the value contains one of these characters.
            if ( !ContainsRequiredExploitCharacters( value ) )
            {
                return null;
            }

            // A non-null result always has HasRequiredExploitCharacters set, and the evaluators
            // fill in the rest. The result is returned even when the deadline cut evaluation
            // short.
            var result = new SignatureEvaluationResult { HasRequiredExploitCharacters = true };

            _timeBoxedEvaluatorCollection.Evaluate( value, result, isProbeAnalysis );

            return result;
        }
    }
}
