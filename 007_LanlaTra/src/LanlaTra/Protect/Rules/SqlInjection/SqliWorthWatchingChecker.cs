/*
 * A cheap, stateless pre-filter that labels a raw input WORTH_WATCHING or DONT_CARE without
 * scoring it. Empty values, values with the alphanumeric-only trait, and values shorter than 3
 * characters are ignored. A 3-character value is flagged only when it contains an opening comment
 * marker, and a 7-character hex color is ignored. Any other value is flagged by the first of four
 * tests that succeeds: "or" followed by a token, a comment marker, two suspicious characters, or a
 * keyword starting a word. All lookup tables are static and built once.
 */
using DalteNo.Utilities;

using System;
using System.Linq;
using System.Text.RegularExpressions;
using LanlaTra.Utilities.AhoCorasick;

namespace LanlaTra.Protect.Rules.SqlInjection
{
    public class SqliWorthWatchingChecker
    {
        private static readonly string[] OpeningComments = { "#", "--", "//", "/*" };
        private static readonly string[] SqlComments = { "#", "--", "//", "/*", "*/", "@@" };
        /// <summary>
        /// Each occurrence counts separately; "it's ok" has one quote and is not enough.
        /// </summary>
        private static readonly char[] SuspiciousCharacters = { '`', '\"', '\'', ';', '-', '%', ',', '(', ')', '|', '{', '}', '=' };

        /// <summary>
        /// Potential sql injection keywords to look for
        /// never going to be complete, but this will get the ball rolling
        /// </summary>
        private static readonly string[] SqlKeywords =
        {
            "alter",
            "begin",
            "between",
            "create",
            "case",
            "column_name",
            "current_user",
            "delete",
            "drop",
            "exec",
            "execute",
            "from",
            "group",
            "insert",
            "limit",
            "like",
            "merge",
            "order",
            "outfile",
            "select",
            "session_user",
            "syslogins",
            "update",
            "union",
            "where",
            "UTL_INADDR",
            "UTL_HTTP"
        };

        // We use Aho-Corasick algorithm to efficiently search multiple keywords at once.
        private static readonly AhoCorasickStringSearcher _keywordsDict = new AhoCorasickStringSearcher(CharComparer.OrdinalIgnoreCase, SqlKeywords);
        /// <summary>
        /// The word boundary before "or" means "a OR b" matches (case-insensitive), but "color x"
        /// and "nor x" do not.
        /// </summary>
        private static readonly Regex OrClausePattern = new Regex(@"\bor\s+\S+", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches only '#' followed by exactly six hex digits, for example "#ff00aa".
        /// </summary>
        private static readonly Regex ColorCodePattern = new Regex(@"^#[a-fA-F0-9]{6}$", RegexOptions.Singleline | RegexOptions.Compiled);

        public static EvaluationResult Evaluate(string value, InputTraits traits)
        {
            if (string.IsNullOrEmpty(value) || ProtectHelper.HasTrait(traits, InputTraits.AlphanumericOnly))
            {
                return EvaluationResult.DONT_CARE;
            }

            var length = value.Length;

            if (length < 3)
            {
                return EvaluationResult.DONT_CARE;
            }

            switch (length)
            {
                // "1--" or "a#b" are flagged; any other 3-character value, such as "abc", stops
                // here as DONT_CARE.
                case 3 when StringUtil.ContainsAnyOf(value, OpeningComments, StringComparison.CurrentCulture):
                    return EvaluationResult.WORTH_WATCHING;
                case 3:
                    return EvaluationResult.DONT_CARE;
                // Without this case, "#ff00aa" would be flagged by HasSqlComments because of its
                // '#'.
                case 7 when IsColorCode(value):
                    return EvaluationResult.DONT_CARE;
            }

            // In principle, special characters matter inside quotes. But we just ignore them for performance reasons.
            if (HasAnOrClause(value) || HasSqlComments(value) || HasSuspiciousCharacters(value) || HasSqlLanguageKeywords(value))
            {
                return EvaluationResult.WORTH_WATCHING;
            }

            return EvaluationResult.DONT_CARE;
        }

        private static bool HasAnOrClause(string value)
        {
            return OrClausePattern.IsMatch(value);
        }

        /// <summary>
        /// A keyword counts only at the start of the value or after a non-letter: "1;select"
        /// matches, but "reselect" does not. The end of the word is not checked, so "selection"
        /// still matches.
        /// </summary>
        private static bool HasSqlLanguageKeywords(string value)
        {
            foreach (var wordMatch in _keywordsDict.Search(value))
            {
                if (wordMatch.Index == 0 || char.IsLetter(value[wordMatch.Index - 1]) == false)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool HasSuspiciousCharacters(string value)
        {
            // Needs at least 7 characters and two suspicious characters: "a-b-c-d" is flagged
            // (three '-'), but "x=1" is too short.
            return value.Length >= 7 && NumOfChars(value, SuspiciousCharacters) >= 2;
        }

        private static bool HasSqlComments(string value)
        {
            // Needs at least 4 characters; "a--b" is flagged.
            return value.Length >= 4 && StringUtil.ContainsAnyOf(value, SqlComments, StringComparison.CurrentCulture);
        }

        private static bool IsColorCode(string value)
        {
            return ColorCodePattern.IsMatch(value);
        }

        /// <summary>
        /// Counts every occurrence, including repeats of the same character.
        /// </summary>
        private static int NumOfChars(string value, char[] suspiciousCharacters)
        {
            int inputIndex = 0, result = 0;

            while (inputIndex < value.Length)
            {
                if (Array.IndexOf(suspiciousCharacters, value[inputIndex]) >= 0)
                {
                    result++;
                }

                inputIndex++;
            }

            return result;
        }
    }
}
