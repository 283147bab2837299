using System.Collections.Generic;
using System.IO;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Protect;

namespace LanlaTra.Protect.Rules
{
    /// <summary>
    /// Keeps track of a track of a rule evaluation and how much it's matching the particular input.
    /// </summary>
    public class SignatureEvaluationResult
    {
        /// <summary>
        /// list of keyword searchers that match the input
        /// </summary>
        public List<KeywordSearcher> KeywordsFound { get; private set; }
        /// <summary>
        /// list of pattern searchers that match the input
        /// </summary>
        public List<PatternSearcher> PatternsMatched { get; private set; }
        /// <summary>
        /// list of custom searchers that match the input
        /// </summary>
        public List<ICustomSearcher> CustomSearchersFound { get; private set; }

         /// <summary>
        /// Whether the input has the character we would need to exploit particular attacks, such as starting ends with ' or ;, or having "content-type".
        /// </summary>
        public bool HasRequiredExploitCharacters { get; set; }

        /// <summary>
        /// Whether there are searchers that give out "SIGNIFICANT-SCORE", that indicate
        /// it's a very high confidence match. This indicates that the requestContext could be direclty
        /// blocked solely because of a match with a high confidence signature.
        /// </summary>
        public bool MatchedHighConfidenceSignature { get; set; }

        /// <summary>
        /// Number of keyword signatures matched
        /// </summary>
        public int KeywordTotal { get; private set; }

        /// <summary>
        /// Number of pattern signatures matched
        /// </summary>
        public int PatternTotal { get; private set; }
        /// <summary>
        /// Number of custom signatures matched
        /// </summary>
        public int CustomSearcherTotal { get; private set; }

        /// <summary>
        /// Sums the score of the keywords, pattern searchers and custom searchers.
        /// </summary>
        public int TotalScore
        {
            get
            {
                // For example, keywords 10, patterns 5 and custom 20 give 35. Each subtotal can
                // overflow silently.
                return KeywordTotal + PatternTotal + CustomSearcherTotal;
            }
        }

        /// <summary>
        /// Creates a SignatureEvaluationResult, which is used to determine how closely an input matches one of the
        /// signature types
        /// </summary>
        public SignatureEvaluationResult()
        {
            KeywordTotal = 0;
            PatternTotal = 0;
            CustomSearcherTotal = 0;
            HasRequiredExploitCharacters = false;
            MatchedHighConfidenceSignature = false;
        }

        /// <summary>
        /// Adds to the KeywordsFound list and increase the KeywordTotal based on the number of keywords found in the input
        /// </summary>
        /// <param name="keyword">The keyword found</param>
        public void AddKeywordFound(KeywordSearcher keyword)
        {
            // The lists stay null until the first match, so readers must check for null, as
            // DisplayResults does.
            if (KeywordsFound == null)
            {
                KeywordsFound = new List<KeywordSearcher>();
            }

            KeywordsFound.Add(keyword);
            // Scores are truncated to int before adding, so fractional parts are lost for each
            // keyword.
            KeywordTotal += (int)keyword.Score;
        }

        /// <summary>
        /// Adds to the PatternsMatched and increases the PatternTotal based on the number of patterns found in the input
        /// </summary>
        /// <param name="patternSearcher">The pattern found</param>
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
        /// Adds to CustomSearchersFound list and increases the CustomSearcherTotal based on the number of custom searcher found in the input
        /// </summary>
        /// <param name="customSearcher">The custom searcher</param>
        /// <param name="score">The score of the searcher</param>
        public void AddCustomSearcherMatched(ICustomSearcher customSearcher, int score)
        {
            if (CustomSearchersFound == null)
            {
                CustomSearchersFound = new List<ICustomSearcher>();
            }

            CustomSearchersFound.Add(customSearcher);
            // The score comes from the caller rather than from the searcher, so it can differ from
            // any score the searcher carries.
            CustomSearcherTotal += score;
        }

        public string DisplayResults()
        {
            // The count labels are actually the score subtotals, not the number of items matched.
            return string.Format("Score:{0}, Patterns({1}):[{2}]; Keywords({3}):[{4}]; CustomSearchers({5}):[{6}]",
                TotalScore,
                PatternTotal,
                PatternsMatched != null ? string.Join(",", PatternsMatched) : string.Empty,
                KeywordTotal,
                KeywordsFound != null ? string.Join(",", KeywordsFound) : string.Empty,
                CustomSearcherTotal,
                CustomSearchersFound != null ? string.Join(",", CustomSearchersFound) : string.Empty);
        }
        public void PrintResult(TextWriter ps)
        {
            if (KeywordsFound != null)
            {
                foreach (KeywordSearcher searcher in KeywordsFound)
                {
                    ps.WriteLine("Keyword: " + searcher.Id + " [" + searcher.Score + "]");
                }
            }
            if (PatternsMatched != null)
            {
                foreach (PatternSearcher searcher in PatternsMatched)
                {
                    ps.WriteLine("Pattern: " + searcher.Id + " [" + searcher.Score + "]");
                }
            }
            if (CustomSearchersFound != null)
            {
                foreach (ICustomSearcher searcher in CustomSearchersFound)
                {
                    ps.WriteLine("CustomSearcher: " + searcher.Id);
                }
            }
        }
    }
}
