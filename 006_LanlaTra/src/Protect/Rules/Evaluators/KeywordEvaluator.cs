/*
 * Finds one rule's configured keywords inside an input string and records each hit in a shared
 * evaluation result. Configure must run before Evaluate does anything. It selects the rule's
 * keyword entries by rule id, filters them against the implemented features, and loads them into a
 * case-insensitive Aho–Corasick searcher, attaching each entry as match metadata. Evaluate walks
 * the matches, applies each keyword's case sensitivity, and returns true once the keyword total
 * reaches the attack threshold and a high-confidence keyword has been seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Utilities.AhoCorasick;
using DalteNo.Wrappers;
using NLog;

namespace LanlaTra.Protect.Rules.Evaluators
{
    public class KeywordEvaluator : IProtectEvaluator
    {
        private readonly string _ruleId;
        private readonly int _attackThreshold;
        private readonly IProtectFeaturesEvaluator _featuresEvaluator;
        private AhoCorasickStringSearcher _keywordsSearcher;
        /// <summary>
        /// Stays false until Configure finds at least one keyword; while false, Evaluate returns
        /// false without using the searcher.
        /// </summary>
        private bool _enabled;
        public string Id { get; }

        public KeywordEvaluator(string ruleId, int attackThreshold, IProtectFeaturesEvaluator featuresEvaluator)
        {
            _ruleId = ruleId;
            _attackThreshold = attackThreshold;
            _featuresEvaluator = featuresEvaluator;

            // For rule id "sql-injection" this gives "sql-injection-keywords".
            Id = ruleId + "-keywords";
        }

        public void Configure(ProtectSearcherSettings searcherSettings)
        {
            var keywords = GetKeywordSearchers(searcherSettings);
            _enabled = keywords != null && keywords.Count > 0;
            if (_enabled)
            {
                // Matching ignores case here so case-sensitive keywords can be rechecked in
                // Evaluate by an exact ordinal comparison.
                _keywordsSearcher = new AhoCorasickStringSearcher(CharComparer.OrdinalIgnoreCase);
                _keywordsSearcher.Add(keywords.Select(k => (k.KeywordWord, (object)k)));
                Logging.LogVerbose(() => $"{nameof(KeywordEvaluator)}: Initialized {_ruleId} evaluator with {keywords.Count} keywords");
            }
            else
            {
                Logging.LogVerbose(() => $"KeywordEvaluator: {_ruleId} did not have any keywords");
            }
        }

        private List<KeywordSearcher> GetKeywordSearchers(ProtectSearcherSettings searcherSettings)
        {
            if (searcherSettings?.Keywords == null)
            {
                return null;
            }

            // A keyword is kept when it lists no mandatory features or at least one of them is
            // implemented, and when none of its prohibited features is implemented; mandatory
            // {A,B} with only B implemented passes, but prohibited {C} with C implemented drops
            // it.
            if (searcherSettings.Keywords.TryGetValue(_ruleId, out var ruleSearchers) && ruleSearchers != null)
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
            // A missing entry for this rule id disables the evaluator the same way as having no
            // settings at all.
            return null;
        }

        public bool Evaluate(string value, SignatureEvaluationResult result, CancellationToken cancelToken)
        {
            if (!_enabled)
            {
                return false;
            }

            foreach (WordMatch search in _keywordsSearcher.Search(value))
            {
                // Cancellation discards the threshold check, but keywords already added to result
                // stay recorded.
                if (cancelToken.IsCancellationRequested)
                {
                    return false;
                }

                var keyword = (KeywordSearcher)search.Metadata;
                // A case-sensitive keyword counts only when the match's Word equals KeywordWord
                // exactly under ordinal comparison.
                if (!keyword.IsCaseSensitive || string.CompareOrdinal(search.Word, keyword.KeywordWord) == 0)
                {
                    // add keyword
                    result.AddKeywordFound(keyword);
                    // is this a high confidence keyword
                    if ((int)keyword.Score >= 3)
                    {
                        result.MatchedHighConfidenceSignature = true;
                    }

                    // Both conditions are required: with threshold 2 and KeywordTotal already 2
                    // from low-score keywords, the search continues until a keyword scoring 3 or
                    // more is found.
                    if ( result.KeywordTotal >= _attackThreshold && result.MatchedHighConfidenceSignature)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public int GetKeywordsCount()
        {
            // Reports zero when no searcher has been built.
            return _keywordsSearcher?.WordCount ?? 0;
        }
    }
}
