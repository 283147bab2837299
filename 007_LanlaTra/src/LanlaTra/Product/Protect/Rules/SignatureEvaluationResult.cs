/*
 * Collects the keyword, pattern and custom searchers that matched during a signature evaluation.
 * It keeps a separate integer score total for each kind, and TotalScore returns their sum. Each
 * list is created on first read, so the list properties never return null. Only keywords are
 * de-duplicated.
 */
using DalteNo.TeamServerMessages.Protect;
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Product.Protect.Signatures.CustomSearchers;

namespace LanlaTra.Product.Protect.Rules
{
    public class SignatureEvaluationResult
    {
        private List<KeywordSearcher> _keywordsFound;
        private List<PatternSearcher> _patternsMatched;
        private List<ICustomSearcher> _customSearchersFound;

        public List<KeywordSearcher> KeywordsFound
        {
            get { return _keywordsFound ??= new List<KeywordSearcher>(); }
        }

        public List<PatternSearcher> PatternsMatched
        {
            get { return _patternsMatched ??= new List<PatternSearcher>(); }
        }

        public List<ICustomSearcher> CustomSearchersFound
        {
            get { return _customSearchersFound ??= new List<ICustomSearcher>(); }
        }

        public bool HasRequiredExploitCharacters { get; init; }

        public bool MatchedHighConfidenceSignature { get; set; }

        /// <summary>
        /// The totals change only through the Add methods below, which update a list and its total
        /// together.
        /// </summary>
        public int KeywordTotal { get; private set; }
        public int PatternTotal { get; private set; }
        public int CustomSearcherTotal { get; private set; }
        public int TotalScore
        {
            get { return KeywordTotal + PatternTotal + CustomSearcherTotal; }
        }

        public SignatureEvaluationResult()
        {
            KeywordTotal = 0;
            PatternTotal = 0;
            CustomSearcherTotal = 0;
            HasRequiredExploitCharacters = false;
            // Object initializer values are applied after this constructor runs, so an init value
            // for HasRequiredExploitCharacters overrides the false set here.
            MatchedHighConfidenceSignature = false;
        }

        public void AddKeywordFound(KeywordSearcher keyword)
        {
            // A keyword already in the list (found by Contains) is ignored, so adding a keyword of
            // score 5 twice leaves KeywordTotal at 5. The pattern and custom searcher methods have
            // no such check, so the same pattern of score 5 added twice gives 10.
            if (KeywordsFound.Contains(keyword) == false)
            {
                KeywordsFound.Add(keyword);
                KeywordTotal += (int)keyword.Score;
            }
        }

        public void AddPatternMatched(PatternSearcher patternSearcher)
        {
            PatternsMatched.Add(patternSearcher);
            PatternTotal += (int)patternSearcher.Score;
        }

        /// <summary>
        /// The score comes from the caller, not from the searcher, and is added to
        /// CustomSearcherTotal as given.
        /// </summary>
        public void AddCustomSearcherMatched(ICustomSearcher customSearcher, int score)
        {
            CustomSearchersFound.Add(customSearcher);
            CustomSearcherTotal += score;
        }

        public string DisplayResults()
        {
            // Each list is joined from its items' ToString, after the per-kind totals and the
            // overall score.
            return $"Score: {TotalScore}, " +
                   $"Patterns({PatternTotal}): [{string.Join(", ", PatternsMatched)}]; " +
                   $"Keywords({KeywordTotal}): [{string.Join(", ", KeywordsFound)}]; " +
                   $"CustomSearchers({CustomSearcherTotal}): [{string.Join(", ", CustomSearchersFound)}]";
        }
    }
}
