/*
 * Gathers the keyword, pattern and custom-searcher hits found for one input, keeping a running
 * score total per kind. Each Add method creates its list on first use and adds the score, so a
 * list stays null until its first hit. TotalScore is worked out on every read from the three
 * totals. AddFiltersFromResult in ProtectHelper reads these lists and totals to fill an
 * InputEvaluation, and the two display methods render the same data as text.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

using DalteNo.TeamServerMessages.Protect;

namespace LanlaTra.Protect.Rules
{
    /*
     * The result of the signature evaluation.
     * The values cached and returned here are used to calculate the final score.
     */
    public class SignatureEvaluationResult
    {
        public List<KeywordSearcher> KeywordsFound { get; private set; }

        public List<PatternSearcher> PatternsMatched { get; private set; }

        public List<ICustomSearcher> CustomSearchersFound { get; private set; }

        public bool HasRequiredExploitCharacters { get; set; }

        public bool MatchedHighConfidenceSignature { get; set; }

        public int KeywordTotal { get; private set; }

        public int PatternTotal { get; private set; }

        public int CustomSearcherTotal { get; private set; }

        /// <summary>
        /// Not stored: recomputed on each read, for example keywords 10, patterns 5 and custom 0
        /// give 15.
        /// </summary>
        public int TotalScore { get { return KeywordTotal + PatternTotal + CustomSearcherTotal; } }

        /* Constructor */
        public SignatureEvaluationResult()
        {
            KeywordTotal = 0;
            PatternTotal = 0;
            CustomSearcherTotal = 0;
            HasRequiredExploitCharacters = false;
            MatchedHighConfidenceSignature = false;
        }

        public void AddKeywordFound(KeywordSearcher keyword)
        {
            if(KeywordsFound == null)
            {
                KeywordsFound = new List<KeywordSearcher>();
            }
            KeywordsFound.Add(keyword);
            // The keyword's Score is cast to int before it is added, so KeywordTotal is the sum of
            // those int values.
            KeywordTotal += (int)keyword.Score;
        }

        public void AddPatternMatched(PatternSearcher patternSearcher)
        {
            if(PatternsMatched == null)
            {
                PatternsMatched = new List<PatternSearcher>();
            }
            PatternsMatched.Add(patternSearcher);
            PatternTotal += (int)patternSearcher.Score;
        }

        /// <summary>
        /// Custom searchers carry no score of their own here; the caller passes it in, and only the
        /// total is kept, which is why AddFiltersFromResult reports each searcher with score 0.
        /// </summary>
        public void AddCustomSearcherMatched(ICustomSearcher customSearcher, int score)
        {
            if ( CustomSearchersFound == null ) {
                CustomSearchersFound = new List<ICustomSearcher>();
            }
            CustomSearchersFound.Add( customSearcher );
            CustomSearcherTotal += score;
        }

        public string DisplayResults()
        {
            // Null lists are shown as empty brackets; items are joined with their own ToString
            // output, for example "Score:15, Patterns(5):[...]; Keywords(10):[...];
            // CustomSearchers(0):[]".
            return $"Score:{TotalScore}, Patterns({PatternTotal}):[{(PatternsMatched == null ? string.Empty : string.Join(",", PatternsMatched))}]; Keywords({KeywordTotal}):[{(KeywordsFound == null ? string.Empty : string.Join(",", KeywordsFound))}]; CustomSearchers({CustomSearcherTotal}):[{(CustomSearchersFound == null ? string.Empty : string.Join(",", CustomSearchersFound))}]";
        }

        /// <summary>
        /// Writes one line per hit to the given writer; custom searchers are printed without a
        /// score because none is kept for each one.
        /// </summary>
        public void PrintResult( TextWriter ps ) {
            if (KeywordsFound != null) {
                foreach (var keyword in KeywordsFound) {
                    ps.WriteLine("Keyword: " + keyword.Id + " [" + keyword.Score.ToString() + "]");
                }
            }
            if (PatternsMatched != null) {
                foreach (var pattern in PatternsMatched) {
                    ps.WriteLine("Pattern: " + pattern.Id + " [" + pattern.Score.ToString() + "]");
                }
            }
            if ( CustomSearchersFound != null ) {
                foreach ( var customSearcher in CustomSearchersFound ) {
                    ps.WriteLine("CustomSearcher: " + customSearcher.Id );
                }
            }
        }
    }
}
