/*
 * Matches one rule's keyword signatures against input strings with a case-insensitive Aho-Corasick
 * searcher. Configure must run first: it takes the rule's keywords from the settings, keeps those
 * whose feature requirements fit the features the features evaluator reports, and builds the
 * searcher. Until then Evaluate returns false. Evaluate writes each match into the caller's result
 * and returns true once the result's keyword total reaches the threshold and a keyword of CRITICAL
 * score or higher has matched.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Logs;
using DalteNo.Utilities.AhoCorasick;
using NLog;

namespace LanlaTra.Product.Protect.Rules.Evaluators
{
    public class KeywordEvaluator : IProtectEvaluator
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("KeywordEvaluator");
        private readonly string _ruleId;
        private readonly int _attackThreshold;

        private readonly IProtectFeaturesEvaluator _featuresEvaluator;
        private AhoCorasickStringSearcher _keywordsSearcher;

        public string Id { get; }

        public KeywordEvaluator(string ruleId, int attackThreshold, IProtectFeaturesEvaluator featuresEvaluator)
        {
            _ruleId = ruleId;
            // For example, rule "r1" gets the Id "r1-keywords".
            Id = ruleId + "-keywords";
            _attackThreshold = attackThreshold;
            _featuresEvaluator = featuresEvaluator;
        }

        public void Configure(ProtectSearcherSettings searcherSettings)
        {
            List<KeywordSearcher> keywords = GetKeywordSearchers(searcherSettings);
            
            if (keywords == null || keywords.Count == 0)
            {
                // Returning here builds no searcher, so a first Configure call without keywords
                // makes Evaluate return false.
                Logger.Trace(() => $"The rule '{_ruleId}' did not have any keywords, the evaluator was not initialized.");
                return;
            }
            _keywordsSearcher = new AhoCorasickStringSearcher(CharComparer.OrdinalIgnoreCase);
            
            // Keywords with a null word are skipped. Each entry carries its KeywordSearcher as
            // metadata, so Evaluate can read its score and case rule.
            _keywordsSearcher.Add(keywords.Where(k => k.KeywordWord != null).Select(k => (k.KeywordWord, (object)k)));
            Logger.Trace(() => $"Initialized evaluator for rule '{_ruleId}' with {keywords.Count} keywords.");
        }

        private List<KeywordSearcher> GetKeywordSearchers(ProtectSearcherSettings searcherSettings)
        {
            if (searcherSettings?.Keywords == null)
            {
                return null;
            }

            if (!searcherSettings.Keywords.TryGetValue(_ruleId, out List<KeywordSearcher> keywords) || keywords == null)
            {
                return null;
            }

            IReadOnlyList<string> features = _featuresEvaluator.GetImplementedFeatures();
            // A keyword stays if it has no mandatory features or at least one of them is
            // implemented, and if none of its prohibited features is implemented. For example,
            // mandatory {A, B} with only B implemented passes.
            return keywords.Where(k => k.MandatoryFeatures == null || k.MandatoryFeatures.Count == 0 || k.MandatoryFeatures.Any(f => features.Contains(f)))
                .Where(k => k.ProhibitedFeatures == null || k.ProhibitedFeatures.Count == 0 || !k.ProhibitedFeatures.Any(f => features.Contains(f)))
                .ToList();
        }

        public bool Evaluate(string value, SignatureEvaluationResult result, CancellationToken cancelToken)
        {
            if (_keywordsSearcher == null)
            {
                return false;
            }

            foreach (WordMatch wordMatch in _keywordsSearcher.Search(value))
            {
                // Cancellation is checked at each match. A cancelled call returns false even if
                // matches were already added to result.
                if (cancelToken.IsCancellationRequested)
                {
                    return false;
                }
                
                if (!(wordMatch.Metadata is KeywordSearcher signature))
                {
                    continue;
                }

                // The searcher ignores case, so a case-sensitive keyword is checked again against
                // the matched text with an ordinal comparison.
                if (signature.IsCaseSensitive && string.CompareOrdinal(wordMatch.Word, signature.KeywordWord) != 0)
                {
                    continue;
                }
                result.AddKeywordFound(signature);
                if (signature.Score >= ImpactScore.CRITICAL)
                {
                    result.MatchedHighConfidenceSignature = true;
                }
                // Both conditions must hold: even once KeywordTotal reaches the threshold, no
                // match returns true until a CRITICAL keyword has set the flag.
                if (result.KeywordTotal >= _attackThreshold && result.MatchedHighConfidenceSignature)
                {
                    return true;
                }
            }

            return false;
        }

        public int GetKeywordsCount()
        {
            // Gives 0 when Configure never built a searcher.
            return _keywordsSearcher?.WordCount ?? 0;
        }
    }
}
