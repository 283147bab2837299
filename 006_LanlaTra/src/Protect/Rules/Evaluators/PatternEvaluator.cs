/*
 * Tests an input string against one rule's configured regular expressions and records matches in a
 * shared evaluation result. Configure selects the rule's pattern entries by rule id, filters them
 * by implemented features exactly as keywords are filtered, and compiles each one through
 * RegexFactory. RemoveAllPatternsExcept can later narrow that list by searcher id. Evaluate runs
 * the patterns in order and stops when keyword plus pattern totals reach the attack threshold with
 * a high-confidence match, or when cancellation is requested. A pattern that hits its regex
 * timeout is logged and treated as no match.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Protect;

namespace LanlaTra.Protect.Rules.Evaluators
{
    public class PatternEvaluator : IProtectEvaluator
    {
        /// <summary>
        /// Patterns running longer than ten seconds get a warning, separate from the per-pattern
        /// regex deadline set by RegexFactory.
        /// </summary>
        private const long GlobalWarnPatternTimeoutMilliseconds = 10000;
        private readonly string _ruleId;
        private readonly int _attackThreshold;
        private readonly IProtectFeaturesEvaluator _featuresEvaluator;
        private readonly RegexFactory _regexFactory;
        private IList<PatternSearcher> _patterns;
        public string Id { get; }

        public PatternEvaluator(
            string ruleId, 
            int attackThreshold, 
            IProtectFeaturesEvaluator featuresEvaluator,
            RegexFactory regexFactory)
        {
            _ruleId = ruleId;
            _attackThreshold = attackThreshold;
            _featuresEvaluator = featuresEvaluator;
            _regexFactory = regexFactory;
            Id = _ruleId + "-patterns";
        }

        public void Configure(ProtectSearcherSettings searcherSettings)
        {
            // Missing settings or no entry for this rule id leaves _patterns null, so Evaluate
            // returns false and GetPatterns yields an empty sequence.
            _patterns = GetPatternSearchers(searcherSettings);
            SetRegexPattern(_patterns);
            Logging.LogVerbose(() => $"Initialized evaluator for rule id '{_ruleId}' with {_patterns?.Count ?? 0} pattern searchers.");
        }

        private List<PatternSearcher> GetPatternSearchers(ProtectSearcherSettings searcherSettings)
        {
            if (searcherSettings?.Patterns == null)
            {
                return null;
            }

            if (searcherSettings.Patterns.TryGetValue(_ruleId, out var ruleSearchers) && ruleSearchers != null)
            {
                var featuresArray = _featuresEvaluator.GetImplementedFeatures();
                return ruleSearchers
                    .Where(k => k.MandatoryFeatures == null || 
                                k.MandatoryFeatures.Count == 0 ||
                                k.MandatoryFeatures.Any(f => Array.Exists(featuresArray, a => a == f)))  
                    .Where(k => k.ProhibitedFeatures == null ||
                                k.ProhibitedFeatures.Count == 0 || 
                                !k.ProhibitedFeatures.Any(f => Array.Exists(featuresArray, a => a == f)))
                    .ToList();
            }
            return null;
        }

        private void SetRegexPattern(IList<PatternSearcher> patterns)
        {
            if (patterns == null)
            {
                return;
            }

            foreach (var pattern in patterns)
            {
                // The regex ignores case only when the searcher is not case-sensitive, and the
                // compiled regex is written onto the searcher objects taken from the settings.
                pattern.RegexPattern = _regexFactory.Create(pattern.Pattern, !pattern.IsCaseSensitive);
            }
        }

        public void RemoveAllPatternsExcept(List<string> ids)
        {
            if(_patterns == null)
            {
                return;
            }

            // Keeps only searchers whose Id appears in ids; an empty ids list leaves an empty,
            // non-null list, so Evaluate runs no patterns and returns false.
            List<PatternSearcher> filtered = _patterns.Where(p => ids.Contains(p.Id)).ToList();
            _patterns = filtered;
        }

        public bool Evaluate(string value, SignatureEvaluationResult result, CancellationToken cancellationToken)
        {
            if (_patterns == null)
            {
                return false;
            }

            var returnEarly = false;
            var stopwatch = Stopwatch.StartNew();

            // The loop ends right after the pattern that sets returnEarly, so later patterns are
            // not tested once the threshold is reached.
            for (int i = 0; _patterns != null && i < _patterns.Count && !returnEarly; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                var pattern = _patterns[i];
                var startTime = stopwatch.ElapsedMilliseconds;

                try
                {
                    if (pattern.RegexPattern.IsMatch(value))
                    {
                        result.AddPatternMatched(pattern);
                        if ((int)pattern.Score >= 3)
                        {
                            result.MatchedHighConfidenceSignature = true;
                        }
                        // Keyword hits recorded earlier in the same result count toward the
                        // threshold: with KeywordTotal 2 and PatternTotal 1, a threshold of 3 is
                        // reached, provided some match scored 3 or more.
                        if (result.KeywordTotal + result.PatternTotal >= _attackThreshold && result.MatchedHighConfidenceSignature)
                        {
                            returnEarly = true;
                        }
                    }
                }
                catch (RegexMatchTimeoutException)
                {
                    // A timed-out pattern adds nothing to result, and the loop moves on to the
                    // next pattern.
                    Logging.LogDebug(() => 
                        $"Pattern for rule id '{_ruleId}' using searcher '{pattern.Id}' took longer then the configured deadline of {pattern.RegexPattern.MatchTimeout.TotalMilliseconds}ms to execute, " +
                        "and was cancelled to protect the client application. This may cause a false-negative.");
                }

                // Elapsed time covers the whole attempt, including time spent before a timeout was
                // thrown.
                var exectionTime = stopwatch.ElapsedMilliseconds - startTime;
                if (exectionTime > GlobalWarnPatternTimeoutMilliseconds)
                {
                    Logging.LogWarning(
                        $"Pattern for rule id '{_ruleId}' using searcher '{pattern.Id}' took {exectionTime}ms to execute, " +
                        $"which was greater than the allowed {GlobalWarnPatternTimeoutMilliseconds}ms. " +
                        $"The string being evaluated was {value.Length} in length.");
                }
            }
            // A cancellation returns false earlier even when matches were already recorded in
            // result.
            return returnEarly;
        }

        public IEnumerable<PatternSearcher> GetPatterns()
        {
            return _patterns ?? Enumerable.Empty<PatternSearcher>();
        }
    }
}
