/*
 * Decides whether a string should be blocked for one rule by running that rule's configured
 * regular-expression searchers against it. Configure takes the searchers listed under the rule id,
 * keeps only those whose feature conditions suit the features the features evaluator reports, and
 * pairs each with a lazily built regex. RemoveAllPatternsExcept can then narrow that list.
 * Evaluate runs the searchers in order and records matches in the caller's result, stopping once
 * the threshold is met together with a high-confidence match. Until Configure finds patterns, the
 * list is empty and Evaluate returns false.
 */
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Protect;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace LanlaTra.Product.Protect.Rules.Evaluators
{
    public class PatternEvaluator : IProtectEvaluator
    {
        public string Id { get; }

        /// <summary>
        /// Only a logging threshold: a slower pattern still finishes and the loop carries on.
        /// </summary>
        private const long GlobalWarnPatternTimeoutMilliseconds = 10000;

        private static readonly ILogger Logger = NLogManager.CreateLogger("PatternEvaluator");

        private readonly string _ruleId;

        private readonly int _attackThreshold;

        private readonly IProtectFeaturesEvaluator _featuresEvaluator;

        private readonly RegexFactory _regexFactory;

        /// <summary>
        /// Starts empty so Evaluate and GetRegexPatterns work before Configure, and is only ever
        /// replaced as a whole list, never changed in place.
        /// </summary>
        private IReadOnlyList<PatternSearcherWithPattern> _patterns = new List<PatternSearcherWithPattern>();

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
            // For example, rule id "sql" gives the Id "sql-patterns".
            Id = _ruleId + "-patterns";
        }

        public void Configure(ProtectSearcherSettings searcherSettings, bool isProbeAnalysis = false)
        {
            var patterns = searcherSettings?.Patterns;
            // If the settings are null, have no entry for this rule, or map it to null, the
            // earlier _patterns list stays as it was.
            if (patterns is not null &&
                searcherSettings.Patterns.TryGetValue(_ruleId, out var patternsForRule) &&
                patternsForRule is not null)
            {
                // ToList runs the feature filtering once, but each regex is still built only when
                // first used.
                _patterns = GetPatternSearchers(patternsForRule, isProbeAnalysis).ToList();
            }

            Logger.Trace(() => $"Initialized evaluator for rule id '{_ruleId}' with {_patterns.Count} pattern searchers.");
        }

        private IEnumerable<PatternSearcherWithPattern> GetPatternSearchers(
            IEnumerable<PatternSearcher> patterns,
            bool isProbeAnalysis)
        {
            var featuresEvaluator = this._featuresEvaluator;
            var implementedFeatures = featuresEvaluator.GetImplementedFeatures();

            foreach (var pattern in patterns)
            {
                // A pattern is kept if any one of its mandatory features is implemented, not all
                // of them; a null or empty list sets no condition.
                if (pattern.MandatoryFeatures is not null &&
                    pattern.MandatoryFeatures.Count > 0 &&
                    !pattern.MandatoryFeatures.Any(f => implementedFeatures.Contains(f)))
                {
                    continue;
                }

                // A pattern is dropped as soon as any one of its prohibited features is
                // implemented.
                if (pattern.ProhibitedFeatures is not null &&
                    pattern.ProhibitedFeatures.Count > 0 &&
                    pattern.ProhibitedFeatures.Any(f => implementedFeatures.Contains(f)))
                {
                    continue;
                }

                var regexLazy = _regexFactory.CreateLazy(
                    pattern.Pattern,
                    !pattern.IsCaseSensitive,
                    singleLine: true,
                    isProbeAnalysis);

                yield return new PatternSearcherWithPattern(pattern, regexLazy);
            }
        }

        public void RemoveAllPatternsExcept(IReadOnlyList<string> ids)
        {
            // Ids are compared ordinally; an empty ids list removes every pattern.
            _patterns = _patterns.Where(pattern => ids.Contains(pattern.PatternSearcher.Id, StringComparer.Ordinal)).ToList();
        }

        public bool Evaluate(string value, SignatureEvaluationResult result, CancellationToken cancellationToken)
        {
            bool shouldBlock = false;
            int i = 0;
            var stopwatch = Stopwatch.StartNew();

            // Evaluation stops at the first block decision, so later patterns are neither run nor
            // recorded and their order matters.
            while (i < _patterns.Count && !shouldBlock)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    // Cancellation returns false even when earlier matches were already added to
                    // result.
                    return false;
                }

                (PatternSearcher patternSearcher, Lazy<Regex> regexLazy) = _patterns[i];
                Regex regex = regexLazy.Value;
                // The start time is read after the regex has been built, so build time is left out
                // of the measured duration.
                long totalMillisecondsBeforeEvaluation = stopwatch.ElapsedMilliseconds;

                try
                {
                    if (regex.IsMatch(value))
                    {
                        result.AddPatternMatched(patternSearcher);

                        // A score of 3 or more counts as high confidence, and the flag stays set
                        // on result for later patterns.
                        if ((int)patternSearcher.Score >= 3)
                        {
                            result.MatchedHighConfidenceSignature = true;
                        }

                        // Both conditions must hold, read from result after this match is added.
                        // For example, with a threshold of 10, keyword total 4 and pattern total
                        // 6, the sum of 10 blocks only if some high-confidence match has been
                        // seen.
                        if (result.KeywordTotal + result.PatternTotal >= _attackThreshold &&
                            result.MatchedHighConfidenceSignature)
                        {
                            shouldBlock = true;
                        }
                    }
                }
                catch (RegexMatchTimeoutException)
                {
                    // The timeout is swallowed: this pattern counts as not matched and the next
                    // one is tried.
                    Logger.Debug($"Pattern for rule id '{_ruleId}' using searcher '{patternSearcher.Id}' took longer then the configured deadline of {regexLazy.Value.MatchTimeout.TotalMilliseconds}ms to execute, " +
                        "and was cancelled to protect the client application. This may cause a false-negative.");
                }

                long totalMillisecondsAfterEvaluation = stopwatch.ElapsedMilliseconds;
                long elapsedMillisecondsForEvaluation = totalMillisecondsAfterEvaluation - totalMillisecondsBeforeEvaluation;

                if (elapsedMillisecondsForEvaluation > GlobalWarnPatternTimeoutMilliseconds)
                {
                    Logger.Warn($"Pattern for rule id '{_ruleId}' using searcher '{patternSearcher.Id}' took {elapsedMillisecondsForEvaluation}ms to execute, " +
                        $"which was greater than the allowed {GlobalWarnPatternTimeoutMilliseconds}ms. " +
                        $"The string being evaluated was {value.Length} in length.");
                }

                i++;
            }

            return shouldBlock;
        }

        public IEnumerable<Regex> GetRegexPatterns()
        {
            // The query is deferred, and enumerating it builds every regex still unbuilt.
            return _patterns.Select(x => x.RegexPattern.Value);
        }

        private record PatternSearcherWithPattern(PatternSearcher PatternSearcher, Lazy<Regex> RegexPattern);
    }
}
