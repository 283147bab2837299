using DalteNo.TeamServerMessages;
using LanlaTra.Plugins.Rasp.Rules.Xss.Evaluator;
using System.Collections.Generic;
using System.IO;

namespace LanlaTra.Plugins.Rasp.Rules
{
    /// <summary>
    /// Accumulates the matches from one Evaluate call. The lists stay null until the first match of
    /// their kind, so readers must check for null.
    /// </summary>
    public class SignatureEvaluationResult
    {
        public List<KeywordSearcher> KeywordsFound { get; private set; }

        public List<PatternSearcher> PatternsMatched { get; private set; }

        public List<CustomSearcher> CustomSearchersFound { get; private set; }

        public bool HasRequiredExploitCharacters { get; set; }

        public bool MatchedHighConfidenceSignature { get; set; }

        /// <summary>
        /// The total score of all the keyword searchers that matched in this
        /// evaluation
        /// </summary>
        public int KeywordTotal { get; private set; }

        /// <summary>
        /// The total score of all the pattern searchers that matched in this
        /// evaluation
        /// </summary>
        public int PatternTotal { get; private set; }

        /// <summary>
        /// The total score of all the custom searchers that matched in this
        /// evaluation
        /// </summary>
        public int CustomSearcherTotal { get; private set; }

        /// <summary>
        /// The sum of the three category totals. For example, keywords 3, patterns 2 and custom 1
        /// give 6.
        /// </summary>
        public int TotalScore { get { return KeywordTotal + PatternTotal + CustomSearcherTotal; } }

        public SignatureEvaluationResult()
        {
            KeywordTotal = 0;
            PatternTotal = 0;
            CustomSearcherTotal = 0;
            HasRequiredExploitCharacters = false;
            MatchedHighConfidenceSignature = false;
        }

        /// <summary>
        /// Add a keyword found
        /// </summary>
        public void AddKeywordFound(KeywordSearcher keyword)
        {
            if (KeywordsFound == null)
            {
                KeywordsFound = new List<KeywordSearcher>();
            }
            KeywordsFound.Add(keyword);
            // The score is cast to int, so a fractional score is truncated when added to the
            // total.
            KeywordTotal += (int)keyword.Score;
        }

        /// <summary>
        /// Add a pattern that was matched by this evaluation
        /// </summary>
        public void AddPatternMatched(PatternSearcher patternSearcher)
        {
            if (PatternsMatched == null)
            {
                PatternsMatched = new List<PatternSearcher>();
            }
            PatternsMatched.Add(patternSearcher);
            PatternTotal += (int)patternSearcher.Score;
        }

        /// <summary>
        /// Add a custom searcher that was found in this evaluation
        /// </summary>
        public void AddCustomSearcherMatched(CustomSearcher customSearcher, int score)
        {
            if (CustomSearchersFound == null)
            {
                CustomSearchersFound = new List<CustomSearcher>();
            }
            CustomSearchersFound.Add(customSearcher);
            // The score is passed in, not read from the searcher, because custom searchers compute
            // their impact per value.
            CustomSearcherTotal += score;
        }

        /// <summary>
        /// This is just an internal debugging function for printing
        /// a list of matches that were found
        /// </summary>
        public void PrintResult(TextWriter ps)
        {
            if (KeywordsFound != null)
            {
                foreach (var keyword in KeywordsFound)
                {
                    ps.WriteLine("Keyword: " + keyword.Id + " [" + keyword.Score + "]");
                }
            }
            if (PatternsMatched != null)
            {
                foreach (var pattern in PatternsMatched)
                {
                    ps.WriteLine("Pattern: " + pattern.Id + " [" + pattern.Score + "]");
                }
            }
            if (CustomSearchersFound != null)
            {
                foreach (var searcher in CustomSearchersFound)
                {
                    ps.WriteLine("CustomSearcher: " + searcher.Id);
                }
            }
        }
    }
}
