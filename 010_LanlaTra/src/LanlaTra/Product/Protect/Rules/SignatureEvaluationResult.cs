using System;
using System.Collections.Generic;
using DalteNo.TeamServerMessages.Protect;

namespace LanlaTra.Product.Protect.Rules
{
    /// <summary>
    /// Contains the results of an evaluation for a signature-based rule.
    /// </summary>
    public class SignatureEvaluationResult
    {
        private List<KeywordSearcher> _keywordsFound;
        private List<PatternSearcher> _patternsMatched;
        private List<ICustomSearcher> _customSearchersFound;

        /// <summary>
        /// The lists are created on first read, so these getters never return null, and reading
        /// them allocates.
        /// </summary>
        public List<KeywordSearcher> KeywordsFound => _keywordsFound ?? (_keywordsFound = new List<KeywordSearcher>());

        public List<PatternSearcher> PatternsMatched => _patternsMatched ?? (_patternsMatched = new List<PatternSearcher>());

        public List<ICustomSearcher> CustomSearchersFound => _customSearchersFound ?? (_customSearchersFound = new List<ICustomSearcher>());

        public bool HasRequiredExploitCharacters { get; init; }

        /// <summary>
        /// Gets or sets whether or not we found a signature that is guaranteed to be a true positive for a rule (e.g. XXE).
        /// </summary>
        public bool MatchedHighConfidenceSignature { get; set; }

        public int KeywordTotal { get; private set; }

        public int PatternTotal { get; private set; }

        public int CustomSearcherTotal { get; private set; }

        /// <summary>
        /// Sum of the three totals. Keywords 3, patterns 5 and custom 2 give 10.
        /// </summary>
        public int TotalScore => KeywordTotal + PatternTotal + CustomSearcherTotal;

        public SignatureEvaluationResult()
        {
            KeywordTotal = 0;
            PatternTotal = 0;
            CustomSearcherTotal = 0;
            HasRequiredExploitCharacters = false;
            MatchedHighConfidenceSignature = false;
        }

        /// <summary>
        /// Tracks a keyword found as part of this evaluation.
        /// </summary>
        /// <param name="keyword">The keyword found.</param>
        public void AddKeywordFound(KeywordSearcher keyword)
        {
            // A keyword already recorded is not counted again, so repeated hits add its score
            // once. A keyword of score 3 found twice gives KeywordTotal 3.
            if (!KeywordsFound.Contains(keyword))
            {
                KeywordsFound.Add(keyword);
                // The score is cut to an int before adding, so fractional parts are dropped.
                KeywordTotal += (int)keyword.Score;
            }
        }

        /// <summary>
        /// Tracks a pattern matched during this evaluation.
        /// </summary>
        /// <param name="patternSearcher">The pattern searcher that matched.</param>
        public void AddPatternMatched(PatternSearcher patternSearcher)
        {
            // Patterns and custom searchers are not checked for duplicates, so each match adds to
            // the list and to the total.
            PatternsMatched.Add(patternSearcher);
            PatternTotal += (int)patternSearcher.Score;
        }

        public void AddCustomSearcherMatched(ICustomSearcher customSearcher, int score)
        {
            CustomSearchersFound.Add(customSearcher);
            CustomSearcherTotal += score;
        }

        public string DisplayResults()
        {
            return $"Score: {TotalScore}, " +
                $"Patterns({PatternTotal}): [{string.Join(", ", PatternsMatched)}]; " +
                $"Keywords({KeywordTotal}): [{string.Join(", ", KeywordsFound)}]; " +
                $"CustomSearchers({CustomSearcherTotal}): [{string.Join(", ", CustomSearchersFound)}]";
        }
    }
}
