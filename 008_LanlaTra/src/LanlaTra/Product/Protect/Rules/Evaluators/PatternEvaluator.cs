/*
 * Checks an input string against one rule's configured regex patterns and reports whether the
 * rule's attack threshold has been reached. Configure picks this rule's pattern searchers from the
 * settings, drops those whose feature conditions fail against the features evaluator, and wraps
 * each pattern in a lazily built regex. RemoveAllPatternsExcept can then narrow that list by id.
 * Evaluate runs the remaining regexes in order, records each match in the caller's result, and
 * stops early once the threshold is met.
 */
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Logs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using NLog;

namespace LanlaTra.Product.Protect.Rules.Evaluators
{
    public class PatternEvaluator : IProtectEvaluator
    {
        private readonly string _ruleId;
        private readonly int _attackThreshold;
        private readonly IProtectFeaturesEvaluator _featuresEvaluator;
        private readonly RegexFactory _regexFactory;
        
        /// <summary>
        /// Only triggers a warning log. It does not stop a match; a regex timeout is handled
        /// separately in Evaluate.
        /// </summary>
        const long GlobalWarnPatternTimeoutMilliseconds = 10000; // 10 seconds
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(PatternEvaluator));

        /// <summary>
        /// Starts empty, so Evaluate returns false until Configure finds patterns. The list is
        /// always replaced as a whole, never changed in place.
        /// </summary>
        private IReadOnlyList<PatternSearcherWithPattern> _patterns = new List<PatternSearcherWithPattern>();

        public PatternEvaluator(
            string ruleId,
            int attackThreshold,
            IProtectFeaturesEvaluator featuresEvaluator,
            RegexFactory regexFactory
        )
        {
            
            _ruleId = ruleId;
            // For example, rule id "xss" gives the evaluator id "xss-patterns".
            Id = _ruleId + "-patterns";
            _attackThreshold = attackThreshold;
            _featuresEvaluator = featuresEvaluator;
            _regexFactory = regexFactory;
        }


        public string Id { get; }

        public void Configure(ProtectSearcherSettings? searcherSettings, bool isProbeAnalysis = false)
        {
            
            var patterns = searcherSettings?.Patterns;
            // If the settings, the pattern map or this rule's entry is missing, any previously
            // configured patterns are kept.
            if (patterns == null) { return; }
            if (!patterns.TryGetValue(_ruleId, out var rulePatterns)) { return; }
            if (rulePatterns is null) { return; }

            // ToList runs the iterator once, so feature filtering happens here and each Lazy is
            // created only once. The regexes are still built on first use.
            _patterns = GetPatternSearchers(rulePatterns, isProbeAnalysis).ToList();

            Logger.Trace(() => $"Initialized evaluator for rule id '{_ruleId}' with {_patterns.Count} pattern searchers.");
        }

        private IEnumerable<PatternSearcherWithPattern> GetPatternSearchers(IEnumerable<PatternSearcher> patterns, bool isProbeAnalysis)
        {
            var features = _featuresEvaluator.GetImplementedFeatures();
            foreach (var patternSearcher in patterns)
            {
                // Passes when no mandatory features are listed, or when at least one is
                // implemented. For example, mandatory [A, B] with implemented {B} passes.
                bool isMandatoryCondition =
                    patternSearcher.MandatoryFeatures is null
                    || patternSearcher.MandatoryFeatures.Count == 0
                    || patternSearcher.MandatoryFeatures.Any(f => features.Contains(f));

                // A single implemented prohibited feature is enough to exclude the searcher.
                bool isProhibitedCondition =
                    patternSearcher.ProhibitedFeatures != null
                    && patternSearcher.ProhibitedFeatures.Count != 0
                    && patternSearcher.ProhibitedFeatures.Any(f => features.Contains(f));

                if (!isMandatoryCondition || isProhibitedCondition)
                {
                    continue;
                }

                var lazyRegex = _regexFactory.CreateLazy(
                    patternSearcher.Pattern,
                    !patternSearcher.IsCaseSensitive,
                    true,
                    isProbeAnalysis
                );

                yield return new PatternSearcherWithPattern(patternSearcher, lazyRegex);
            }
        }

        public void RemoveAllPatternsExcept(IReadOnlyList<string> ids)
        {
            // Ids are compared ordinally, so case must match exactly. Searchers whose id is not
            // listed are dropped.
            _patterns = _patterns.Where(pattern => ids.Contains(pattern.PatternSearcher.Id, StringComparer.Ordinal)).ToList();
        }

        public bool Evaluate(string value, SignatureEvaluationResult result, CancellationToken cancellationToken)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();

            var reached = false;
            for(var index = 0; index < _patterns.Count; index++)
            {
                // Returns false on cancellation, even though earlier matches may already be
                // recorded in the result.
                if (cancellationToken.IsCancellationRequested) { return false; }

                var (searcher, regexPattern) = _patterns[index];
                var regex = regexPattern.Value;
                var before = sw.ElapsedMilliseconds;

                try
                {
                    if (regex.IsMatch(value))
                    {
                        result.AddPatternMatched(searcher);

                        // A score of 3 or more sets the high-confidence flag. The flag is never
                        // cleared here, so it carries over to later patterns.
                        if ((int)searcher.Score >= 3)
                        {
                            result.MatchedHighConfidenceSignature = true;
                        }

                        // The totals come from the shared result and may include keyword hits
                        // recorded elsewhere. For example, with a threshold of 5, keyword 3 and
                        // pattern 2 reach it, but only once a high-confidence match has been seen.
                        if ((result.KeywordTotal + result.PatternTotal) >= _attackThreshold && result.MatchedHighConfidenceSignature)
                        {
                            reached = true;
                        }
                    }
                }
                catch(RegexMatchTimeoutException)
                {
                    // A timed-out pattern counts as not matched, and the loop continues with the
                    // next pattern.
                    Logger.Debug(
                        $"Pattern for rule id '{_ruleId}' using searcher '{searcher.Id}' took longer then the configured deadline of {regexPattern.Value.MatchTimeout.TotalMilliseconds}ms to execute, "
                        + "and was cancelled to protect the client application. This may cause a false-negative."
                    );
                }

                var after = sw.ElapsedMilliseconds;
                var totalDuration = after - before;

                // Logged whether or not the match itself timed out.
                if (totalDuration > GlobalWarnPatternTimeoutMilliseconds)
                {
                    Logger.Warn($"Pattern for rule id '{_ruleId}' using searcher '{searcher.Id}' took {totalDuration}ms to execute, "
                        + $"which was greater than the allowed {GlobalWarnPatternTimeoutMilliseconds}ms. "
                        + $"The string being evaluated was {value.Length} in length."
                    );
                }

                if (reached)
                {
                    break;
                }
            }

            return reached;
        }

        public IEnumerable<Regex> GetRegexPatterns()
        {
            // Enumerating this forces construction of every retained regex.
            return _patterns.Select(x => x.RegexPattern.Value);
        }

        /// <summary>
        /// Positional record, which allows the tuple-style deconstruction used in Evaluate.
        /// </summary>
        private record PatternSearcherWithPattern(PatternSearcher PatternSearcher, Lazy<Regex> RegexPattern);
    }
}
