namespace LanlaTra.Protect.Rules.Evaluators
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    using DalteNo.Logs;
    using DalteNo.TeamServerMessages.Protect;
    using DalteNo.Utilities.AhoCorasick;

    /// <summary>
    /// Searches a value for keyword signatures
    /// </summary>

    public class KeywordEvaluator : IProtectEvaluator
    {
        private readonly string _ruleId;
        private readonly int _attackThreshold;
        private readonly IProtectFeaturesEvaluator _featuresEvaluator;
        private AhoCorasickStringSearcher _keywordSearcher;
        private bool _hasKeywords;
        private readonly string _id;

        /// <inheritdoc />
        public string Id => this._id;

        /// <summary>
        /// Initializes a new instance of the <see cref="KeywordEvaluator"/> class.
        /// </summary>
        /// <param name="ruleId">The rule id.</param>
        /// <param name="attackThreshold">the evaluated score needed to throw an attack.</param>
        /// <param name="featuresEvaluator">a reference to the feature evaluator</param>
        public KeywordEvaluator(string ruleId, int attackThreshold, IProtectFeaturesEvaluator featuresEvaluator)
        {
            this._ruleId = ruleId;
            this._attackThreshold = attackThreshold;
            this._featuresEvaluator = featuresEvaluator;
            this._id = $"{this._ruleId}-keywords";
        }

        /// <summary>
        /// Configures the KeywordEvaluator by getting keywords from searcher settings
        /// </summary>
        /// <param name="searcherSettings">the searcher settings</param>
        public void Configure(ProtectSearcherSettings searcherSettings)
        {
            var keywords = this.GetKeywordsFromSearcherSettings(searcherSettings);
            // An empty list and a null list, meaning no entry for this rule, both leave the
            // searcher unset, and Evaluate then returns false.
            this._hasKeywords = keywords?.Count > 0;

            if (this._hasKeywords)
            {
                // Matching ignores case here; keywords marked case-sensitive are re-checked
                // ordinally in Evaluate.
                this._keywordSearcher = new AhoCorasickStringSearcher(CharComparer.OrdinalIgnoreCase);
                // Each keyword object is attached as metadata so Evaluate can read its score and
                // case flag back from a match.
                this._keywordSearcher.Add(keywords.Select(kw => (kw.KeywordWord, (object)kw)));
                Logging.LogVerbose(() => $"{nameof(KeywordEvaluator)}: Initialized {this._ruleId} evaluator with {keywords.Count} keywords");
                return;
            }

            Logging.LogVerbose(() => $"{nameof(KeywordEvaluator)}: {this._ruleId} did not have any keywords");
        }


        private List<KeywordSearcher> GetKeywordsFromSearcherSettings(ProtectSearcherSettings searcherSettings)
        {
            if (searcherSettings?.Keywords != null && searcherSettings.Keywords.TryGetValue(this._ruleId, out List<KeywordSearcher> keywords) && keywords != null)
            {
                var features = this._featuresEvaluator.GetImplementedFeatures();

                // A keyword is kept if its mandatory list is empty or shares at least one feature
                // with the app, and none of its prohibited features are present. For example,
                // mandatory [A,B] with app features [B] passes, but prohibited [C] with app
                // features [C] drops it.
                return keywords
                    .Where(kw =>
                        // make sure it doesnt have mandatory features or has one or more of the mandatory keyword-search-features
                        (kw.MandatoryFeatures == null || kw.MandatoryFeatures.Count == 0 || kw.MandatoryFeatures.Any(mf => Array.Exists(features, line => line == mf)))
                        &&
                        // ensure the application doesnt have any of the propbitied features
                        (kw.ProhibitedFeatures == null || kw.ProhibitedFeatures.Count == 0 || !kw.ProhibitedFeatures.Any(pf => Array.Exists(features, line => line == pf)))
                        )
                    .ToList();
            }
            return null;
        }

        /// <summary>
        /// Evaluates the keywords on the value. Will exit early if the threshold is met.
        /// keywords in the value that are excluded by feature or that have a score lower than
        /// the rule's confidence level will not be added towards the multiple attack threshold.
        /// </summary>
        /// <param name="value">The value to evaluate</param>
        /// <param name="result">Where to store the results.</param>
        /// <param name="cancelToken">kill switch should the evaluation need to stop</param>
        /// <returns>True if the threshold was met, else false. The results are saved in the result parameter.</returns>
        public bool Evaluate(string value, SignatureEvaluationResult result, CancellationToken cancelToken)
        {
            if (!this._hasKeywords)
            {
                return false;
            }

            foreach (var word in this._keywordSearcher.Search(value))
            {
                if (cancelToken.IsCancellationRequested)
                {
                    return false;
                }
				
                var keyword = (KeywordSearcher)word.Metadata;

                // are we case sensitive and do not have an exact match?
                if (keyword.IsCaseSensitive && string.CompareOrdinal(word.Word, keyword.KeywordWord) != 0)
                {
                    continue;
                }

                result.AddKeywordFound(keyword);

                // A score of 3 or more marks a high-confidence match, mirroring the custom
                // searcher's impact rule.
                if ((int)keyword.Score >= 3)
                {
                    result.MatchedHighConfidenceSignature = true;
                }

                // Reaching the threshold alone is not enough; at least one high-confidence keyword
                // must also have matched, here or earlier in the result.
                if (result.KeywordTotal >= this._attackThreshold && result.MatchedHighConfidenceSignature)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets the keyword count
        /// </summary>
        /// <returns>keyword count</returns>
        public int GetKeywordsCount()
        {
            // This returns 0 when Configure found no keywords, because the searcher is never
            // created in that case.
            return this._keywordSearcher?.WordCount ?? 0;
        }
    }
}
