/*
 * Matches a rule's configured keywords against input values and records the hits in a shared
 * signature result. Configure must run first. It looks up the rule's keywords by rule id, drops
 * any whose feature requirements the features evaluator rejects, and loads the rest into a
 * case-insensitive Aho-Corasick searcher. Evaluate walks the searcher's hits in order and
 * re-checks case-sensitive keywords exactly. It stops with true once the keyword total reaches the
 * attack threshold and a high-confidence keyword has been seen. Without a built searcher, Evaluate
 * returns false and the keyword count is 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Utilities.AhoCorasick;
using NLog;

namespace LanlaTra.Protect.Rules.Evaluators
{
    public class KeywordEvaluator : IProtectEvaluator
    {
        private readonly string _ruleId;
        private readonly int _attackThreshold;
        private readonly IProtectFeaturesEvaluator _featuresEvaluator;
        /// <summary>
        /// Built only when Configure finds at least one usable keyword; a later Configure with no
        /// keywords leaves any earlier searcher in place.
        /// </summary>
        private AhoCorasickStringSearcher _keywordsSearcher;

        public string Id { get; }

        public KeywordEvaluator(string ruleId, int attackThreshold, IProtectFeaturesEvaluator featuresEvaluator)
        {
            _ruleId = ruleId;
            _attackThreshold = attackThreshold;
            _featuresEvaluator = featuresEvaluator;
            Id = ruleId + "-keywords";
        }

        public void Configure(ProtectSearcherSettings searcherSettings)
        {
            var keywords = GetKeywordSearchers(searcherSettings);
            if (keywords != null && keywords.Count > 0)
            {
                // The search ignores case, so keywords marked case-sensitive must be filtered
                // again in Evaluate.
                _keywordsSearcher = new AhoCorasickStringSearcher(CharComparer.OrdinalIgnoreCase);
                // Each word carries its KeywordSearcher as metadata so Evaluate can recover its
                // score and case rule from a hit.
                _keywordsSearcher.Add(keywords.Select(k => (word: k.KeywordWord, metadata: (object)k)));
                Logger.Trace(() => $"Initialized evaluator for rule '{_ruleId}' with {keywords.Count} keywords.");
            }
            else
            {
                Logger.Trace(() => $"The rule '{_ruleId}' did not have any keywords, the evaluator was not initialized.");
            }
        }

        private List<KeywordSearcher> GetKeywordSearchers(ProtectSearcherSettings searcherSettings)
        {
            var ruleKeywordDict = searcherSettings?.Keywords;
            if (ruleKeywordDict == null)
            {
                return null;
            }

            List<KeywordSearcher> keywords;
            // Keywords are keyed by rule id; a missing, null or empty entry yields null, and
            // Configure then builds no searcher.
            var found = searcherSettings.Keywords.TryGetValue(_ruleId, out keywords);
            if (!found || keywords == null || keywords.Count == 0)
            {
                return null;
            }

            var features = _featuresEvaluator.GetImplementedFeatures();
            // A keyword is kept if it lists no mandatory features or any of them is implemented,
            // and dropped if any prohibited feature is implemented. For example, with features
            // {B}, mandatory {A,B} is kept, but prohibited {B} is dropped.
            keywords = keywords
                .Where(k => k.MandatoryFeatures == null || k.MandatoryFeatures.Count == 0 || k.MandatoryFeatures.Any(f => features.Contains(f)))
                .Where(k => k.ProhibitedFeatures == null || k.ProhibitedFeatures.Count == 0 || !k.ProhibitedFeatures.Any(f => features.Contains(f)))
                .ToList();

            return keywords;
        }

        public bool Evaluate(string value, SignatureEvaluationResult result, CancellationToken cancelToken)
        {
            if (_keywordsSearcher == null)
            {
                return false;
            }

            foreach (var match in _keywordsSearcher.Search(value))
            {
                if (cancelToken.IsCancellationRequested)
                {
                    return false;
                }

                var k = (KeywordSearcher)match.Metadata;
                // Rejects a case-insensitive hit whose matched word differs ordinally from the
                // keyword's exact spelling.
                if (k.IsCaseSensitive &&
                    string.CompareOrdinal(match.Word, k.KeywordWord) != 0)
                {
                    continue;
                }

                result.AddKeywordFound(k);
                if ((int)k.Score >= 3) result.MatchedHighConfidenceSignature = true;

                // Uses the keyword total, not the overall score, so only keyword hits count toward
                // this early exit.
                if (result.KeywordTotal >= _attackThreshold &&
                    result.MatchedHighConfidenceSignature)
                {
                    return true;
                }
            }

            return false;
        }

        public int GetKeywordsCount()
        {
            // Reports 0 when Configure never built a searcher.
            return _keywordsSearcher == null
                ? 0
                : _keywordsSearcher.WordCount;
        }

        private static readonly ILogger Logger = NLogManager.CreateLogger("KeywordEvaluator");
    }
}
