/*
 * Checks a string against the regex searchers configured for one rule. Configure takes that rule's
 * searchers from the settings and drops any whose feature requirements don't fit the features the
 * application implements. Each kept searcher is paired with a regex that is only built when first
 * used. RemoveAllPatternsExcept can then narrow this list by searcher id. Evaluate runs the
 * patterns in order, records matches in the caller's result, and stops early once the attack
 * threshold and the high-confidence flag are both met.
 */
using DalteNo.Interfaces;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Protect;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace LanlaTra.Protect.Rules.Evaluators
{
    public class PatternEvaluator : IProtectEvaluator
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("PatternEvaluator");
        /// <summary>
        /// Per-pattern duration above which a warning is logged. This is separate from each regex's
        /// own match timeout.
        /// </summary>
        private const long GlobalWarnPatternTimeoutMilliseconds = 10000;

        public string Id { get; }
        private readonly string _ruleId;
        private readonly int _attackThreshold;
        private readonly IProtectFeaturesEvaluator _featuresEvaluator;
        private readonly RegexFactory _regexFactory;
        /// <summary>
        /// Starts empty, so Evaluate returns false until Configure finds searchers for this rule.
        /// </summary>
        private IReadOnlyList<PatternSearcherWithPattern> _patterns = new List<PatternSearcherWithPattern>();

        public PatternEvaluator(string ruleId, int attackThreshold, IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory)
        {
            _ruleId = ruleId;
            _attackThreshold = attackThreshold;
            _featuresEvaluator = featuresEvaluator;
            _regexFactory = regexFactory;
            Id = _ruleId + "-patterns";
        }

        public void Configure(ProtectSearcherSettings? searcherSettings, bool isProbeAnalysis = false)
        {
            // If the settings are null or have no entry for this rule id, the previous list is
            // kept unchanged.
            if (searcherSettings?.Patterns is not null
                && searcherSettings.Patterns.TryGetValue(_ruleId, out var searchers)
                && searchers is not null)
            {
                _patterns = GetPatternSearchers(searchers, isProbeAnalysis).ToList();
            }

            Logger.Trace(() => $"Initialized evaluator for rule id '{_ruleId}' with {_patterns.Count} pattern searchers.");
        }

        private record PatternSearcherWithPattern(
            PatternSearcher PatternSearcher,
            Lazy<Regex> RegexPattern
        );

        private IEnumerable<PatternSearcherWithPattern> GetPatternSearchers(
            IEnumerable<PatternSearcher> patterns,
            bool isProbeAnalysis)
        {
            // process searchers based on protected application characteristics
            IReadOnlyList<string> features = _featuresEvaluator.GetImplementedFeatures();

            foreach (var pattern in patterns)
            {
                // Passes when no mandatory features are listed, or when any one of them is
                // implemented. For example, mandatory [A, B] with implemented [B] passes.
                bool mandatoryFeaturesExist = pattern.MandatoryFeatures is not { Count: > 0 }
                    || pattern.MandatoryFeatures.Any(f => features.Contains(f));

                // A single implemented prohibited feature is enough to skip the searcher.
                bool prohibitedFeaturesExist = pattern.ProhibitedFeatures is { Count: > 0 }
                    && pattern.ProhibitedFeatures.Any(f => features.Contains(f));

                if (!mandatoryFeaturesExist || prohibitedFeaturesExist)
                {
                    continue;
                }

                // The regex is case-insensitive unless the searcher asks for case sensitivity.
                var regexPattern = _regexFactory.CreateLazy(pattern.Pattern, !pattern.IsCaseSensitive, true, isProbeAnalysis);

                yield return new PatternSearcherWithPattern(pattern, regexPattern);
            }
        }

        public void RemoveAllPatternsExcept(IReadOnlyList<string> ids)
        {
            // Ids are matched ordinally and case-sensitively. Ids in the list that match no
            // searcher have no effect.
            _patterns = _patterns
                .Where(pattern => ids.Contains(pattern.PatternSearcher.Id, StringComparer.Ordinal))
                .ToList();
        }

        public bool Evaluate(string value, SignatureEvaluationResult result, CancellationToken cancellationToken)
        {
            var hasCriticalResult = false;
            var stopWatch = Stopwatch.StartNew();
            for (var i = 0; i < _patterns.Count && !hasCriticalResult; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    // Cancellation returns false even if earlier matches were already added to
                    // result.
                    return false;
                }

                (PatternSearcher p, Lazy<Regex> l) = _patterns[i];
                var regex = l.Value;

                // Read after l.Value, so the time to build a lazy regex is not counted toward the
                // warning.
                var elapsed = stopWatch.ElapsedMilliseconds;

                try
                {
                    if (regex.IsMatch(value))
                    {
                        result.AddPatternMatched(p);
                        if (p.Score >= PatternScore.Critical)
                        {
                            result.MatchedHighConfidenceSignature = true;
                        }
                        // The totals can include keyword scores and a flag set before this call.
                        // For example, with a threshold of 100, a keyword total of 40 and a
                        // pattern total of 60, the loop stops once the flag is also set.
                        if (result.KeywordTotal + result.PatternTotal >= _attackThreshold && result.MatchedHighConfidenceSignature)
                        {
                            hasCriticalResult = true;
                        }
                    }
                }
                catch (RegexMatchTimeoutException)
                {
                    // The timeout is logged and swallowed. Evaluation then continues with the next
                    // pattern.
                    Logger.Debug($"Pattern for rule id '{_ruleId}' using searcher '{p.Id}' took longer then the configured deadline of {l.Value.MatchTimeout.TotalMilliseconds}ms to execute, " +
                        "and was cancelled to protect the client application. This may cause a false-negative.");
                }

                var elapsedEnd = stopWatch.ElapsedMilliseconds - elapsed;

                // Includes time spent before a timeout, so a timed-out pattern can also trigger
                // this warning.
                if (elapsedEnd > GlobalWarnPatternTimeoutMilliseconds)
                {
                    Logger.Warn($"Pattern for rule id '{_ruleId}' using searcher '{p.Id}' took {elapsedEnd}ms to execute, " +
                        $"which was greater than the allowed {GlobalWarnPatternTimeoutMilliseconds}ms. " +
                        $"The string being evaluated was {value.Length} in length.");
                }
            }

            return hasCriticalResult;
        }

        public IEnumerable<Regex> GetRegexPatterns()
        {
            // Enumerating this sequence forces every remaining lazy regex to be built.
            return _patterns.Select(x => x.RegexPattern.Value);
        }
    }
}
