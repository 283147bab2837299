/*
 * Scores a value 2 when a double quote is followed, after optional whitespace, by a -- line
 * comment or by a # that does not begin a quoted hex color code; otherwise it scores 0.
 */
using System.Text.RegularExpressions;
using LanlaTra.Plugins.Rasp.Rules.Xss.Evaluator;

namespace LanlaTra.Plugins.Rasp.Rules.Sqlinjection {

    public class SQLCommentSearcher : CustomSearcher {

        private static readonly Regex hashCommentPattern = new Regex("(?:\"\\s*#)", RegexOptions.Compiled);
        private static readonly Regex lineCommentPattern = new Regex("(?:\"\\s*--)", RegexOptions.Compiled);
        /// <summary>
        /// \G anchors the match to the start index given to IsMatch: a hash match at index 0 of
        /// "#fff" is a color code, but in " #fff" the space breaks it, so that hash scores 2.
        /// </summary>
        private static readonly Regex colorCodePattern = new Regex("\\G\"#[a-fA-F0-9]{3,6}\"", RegexOptions.Compiled);

        private const string SearcherId = "CS-HCS-1";

        public SQLCommentSearcher() : base(SearcherId) {
        }

        public override int ImpactOf(string value) {

            // search for -- sequences that are comments
            if (SQLCommentSearcher.lineCommentPattern.IsMatch(value)) {
                // Any line comment scores 2 with no color-code exception.
                return 2;
            }

            // search for # that are not color codes, those are comments
            MatchCollection hashMatches = SQLCommentSearcher.hashCommentPattern.Matches(value);
            for(int i=0; i<hashMatches.Count; ++i){
                Match match = hashMatches[i];

                // see if it's adjacent to a color code
                if (!IsColorCode(value, match.Index)) {
                    return 2;
                }
            }

            return 0;
        }

        internal virtual bool IsColorCode(string value, int start) {
            return SQLCommentSearcher.colorCodePattern.IsMatch(value, start);
        }
    }
}
