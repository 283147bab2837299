/*
 * Runs the regex pattern searchers configured for one protect rule against a string and reports
 * whether the rule's attack threshold was reached. Configure picks the rule's searchers from the
 * settings and drops those whose feature requirements do not fit the features the features
 * evaluator implements. It then compiles each searcher's regex through the factory, and
 * RemoveAllPatternsExcept can narrow that list afterwards. Evaluate walks the list in order and
 * records matches into the shared SignatureEvaluationResult. It stops early on cancellation, or
 * when the threshold is met together with a high-confidence match.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Protect;

namespace LanlaTra.Protect.Rules.Evaluators
{
    public class PatternEvaluator : IProtectEvaluator
    {
        private readonly string ruleId;
        private readonly string id;
        private readonly int attackThreshold;
        private readonly IProtectFeaturesEvaluator featuresEvaluator;
        /// <summary>
        /// Null until Configure finds searchers for this rule; while null, Evaluate returns false
        /// and GetPatterns returns an empty sequence.
        /// </summary>
        private IList<PatternSearcher> patternSearchers;
        private readonly RegexFactory regexFactory;

        /// <summary>
        /// Anchor for the minimum search time for a regex pattern evaluation.
        /// </summary>
        private const long MinRegexMatchDurationMilliseconds = 1000 * 10;

        public string Id => id;

        /// <summary>
        /// Pattern evaluator constructor.
        /// </summary>
        /// <param name="ruleId">Rule ID.</param>
        /// <param name="attackThreshold">The total score threshold to be breached in order for an issue to occur.</param>
        /// <param name="featuresEvaluator">String features evaluation service.</param>
        /// <param name="regexFactory">Factory for creating Regex instances.</param>
        public PatternEvaluator(string ruleId, int attackThreshold, IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory)
        {
            this.ruleId = ruleId;
            this.attackThreshold = attackThreshold;
            this.featuresEvaluator = featuresEvaluator;
            this.regexFactory = regexFactory;
            // For example, rule id "sql-injection" gives the id "sql-injection-patterns".
            id = $"{this.ruleId}-patterns";
        }

        public void Configure(ProtectSearcherSettings searcherSettings)
        {
            IList<PatternSearcher> searchers = GetFilteredPatternSearchers(searcherSettings);
            // The old list is replaced, so a filter applied earlier by RemoveAllPatternsExcept is
            // lost; null here means the rule has no searchers.
            patternSearchers = searchers;
            BuildRegexFor(patternSearchers);

            Logging.LogVerbose(BuildInitLog);
        }

        private List<PatternSearcher> GetFilteredPatternSearchers(ProtectSearcherSettings settings)
        {
            if (settings?.Patterns == null)
            {
                return null;
            }
            bool hasPatternSearchers = settings.Patterns.TryGetValue(ruleId, out var searchers);
            if (hasPatternSearchers && searchers != null)
            {
                string[] implementedFeatures = featuresEvaluator.GetImplementedFeatures();

                // A searcher stays if it has no mandatory features or at least one of them is
                // implemented, and if it has no prohibited features or none of them is
                // implemented. For example, with implemented features {A}, mandatory {A, B} keeps
                // it, prohibited {B} keeps it and prohibited {A} drops it.
                return searchers
                    .Where(ps => ps.MandatoryFeatures.Count == 0 || ps.MandatoryFeatures.Any(mp => Array.Exists(implementedFeatures, str => str == mp)))
                    .Where(ps => ps.ProhibitedFeatures.Count == 0 || !ps.ProhibitedFeatures.Any(pf => Array.Exists(implementedFeatures, str => str == pf)))
                    .ToList();
            }
            return null;
        }

        private void BuildRegexFor(IList<PatternSearcher> patterns)
        {
            if (patterns == null)
            {
                return;
            }

            foreach (PatternSearcher patternSearcher in patterns)
            {
                // The compiled regex is stored on the searcher object itself; case-sensitive
                // searchers get ignoreCase false and all others get true.
                patternSearcher.RegexPattern = regexFactory.Create(patternSearcher.Pattern, !patternSearcher.IsCaseSensitive);
            }
        }

        public void RemoveAllPatternsExcept(List<string> ids)
        {
            if (patternSearchers == null)
            {
                return;
            }

            // Keeps only searchers whose Id is in ids, in their existing order; before Configure
            // finds searchers it does nothing.
            patternSearchers = patternSearchers.Where(ps => ids.Contains(ps.Id)).ToList();
        }

        /// <summary>
        /// Evaluate a value to see whether or not it meets the criteria for this pattern.
        /// </summary>
        /// <param name="value">The value to evaluate.</param>
        /// <param name="result">The status of the result of previous evaluations. Do not pass null.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>Whether this client value breeches the threshold for this particular keyword.</returns>
        public bool Evaluate(string value, SignatureEvaluationResult result, CancellationToken cancellationToken)
        {
            if (patternSearchers == null)
            {
                return false;
            }

            bool hasHitThreshold = false;

            Stopwatch totalStopwatch = Stopwatch.StartNew();
            // The token is checked once per pattern, so a regex that is already running is only
            // interrupted by its own match timeout.
            for (int i = 0; patternSearchers != null && i < patternSearchers.Count && !hasHitThreshold; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                PatternSearcher patternSearchingElement = patternSearchers[i];
                long patternStartMs = totalStopwatch.ElapsedMilliseconds;
                try
                {
                    bool patternHasMatched = patternSearchingElement.RegexPattern.IsMatch(value);
                    if (patternHasMatched)
                    {
                        result.AddPatternMatched(patternSearchingElement);
                        // A score of 3 or more marks a high-confidence match on the shared result,
                        // where later checks also read it.
                        if ((int)patternSearchingElement.Score >= 3)
                        {
                            result.MatchedHighConfidenceSignature = true;
                        }

                        // Only return early of threshold is hit AND there is a high confidence signature.  Otherwise get the full picture on all pattern searchers
                        if (result.KeywordTotal + result.PatternTotal >= attackThreshold && result.MatchedHighConfidenceSignature)
                        {
                            hasHitThreshold = true;
                        }
                    }
                }
                catch (RegexMatchTimeoutException)
                {
                    Logging.LogDebug(() => $"Pattern for rule id '{ruleId}' using searcher '{patternSearchingElement.Id}' took longer then the configured deadline of {patternSearchingElement.RegexPattern.MatchTimeout.TotalMilliseconds}ms to execute, " +
                                           $"and was cancelled to protect the client application. This may cause a false-negative.");
                }

                long patternEndMs = totalStopwatch.ElapsedMilliseconds;
                long patternElapsedMs = patternEndMs - patternStartMs;
                if (patternElapsedMs > MinRegexMatchDurationMilliseconds)
                {
                    Logging.LogWarning($"Pattern for rule id '{ruleId}' using searcher '{patternSearchingElement.Id}' took {patternElapsedMs}ms to execute, " +
                                       $"which was greater than the allowed {MinRegexMatchDurationMilliseconds}ms. " +
                                       $"The string being evaluated was {value.Length} in length.");
                }
            }

            return hasHitThreshold;
        }

        public IEnumerable<PatternSearcher> GetPatterns()
        {
            return patternSearchers ?? Enumerable.Empty<PatternSearcher>();
        }

        private string BuildInitLog()
        {
            return $"Initialized evaluator for rule id '{ruleId}' with {patternSearchers?.Count ?? 0} pattern searchers.";
        }
    }
}
