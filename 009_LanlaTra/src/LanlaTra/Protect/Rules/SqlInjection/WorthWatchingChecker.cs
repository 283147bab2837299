using DalteNo.Utilities;
using DalteNo.Utilities.AhoCorasick;
using System;
using System.Text.RegularExpressions;

/*
* The worth watching checker identifies inputs that are not necessarily abnormal, but should be evaluated in more detail with the
* signature matcher. If the worth watching checker returns a value of anything but DONT_CARE, the input will be passed to other checks.
 */
namespace LanlaTra.Protect.Rules.SqlInjection
{
    /// <summary>
    /// Provides a method that determines if a string is worth scanning to prove that it is an SQL injection attack, using a dynamic mix of
    /// regex checks, heuristics, and substring search
    /// </summary>
    public class WorthWatchingChecker
    {
        private static readonly string[] COMMON_SQL_COMMENTS;
        private static readonly string[] KEYWORDS;
        private static readonly char[] HIGH_WATCH_CHARS;
        private static readonly string[] UNIQUE_KEYWORDS;
        private static readonly AhoCorasickStringSearcher AHO_KEYWORD_MATCHER;
        private static readonly Regex OR_MATCHER;
        private static readonly Regex COLOR_MATCHER;

        static WorthWatchingChecker()
        {
            COMMON_SQL_COMMENTS = new string[] { "#", "--", "//", "/*" };
            KEYWORDS = new string[] { "#", "--", "//", "/*", "*/", "@@" };
            HIGH_WATCH_CHARS = new char[] { '`', '"', '\'', ';', '-', '%', ',', '(', ')', '|', '{', '}', '=' };
            UNIQUE_KEYWORDS = new string[]
            {
                "alter", "begin", "between", "create", "case", "column_name", "current_user", "delete", "drop", "exec", "execute",
                "from", "group", "insert", "limit", "like", "merge", "order", "outfile", "select", "session_user", "syslogins",
                "update", "union", "where", "UTL_INADDR", "UTL_HTTP"
            };
            AHO_KEYWORD_MATCHER = new AhoCorasickStringSearcher(CharComparer.OrdinalIgnoreCase, UNIQUE_KEYWORDS);
            OR_MATCHER = new Regex("\\bor\\s+\\S+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            COLOR_MATCHER = new Regex("^#[a-fA-F0-9]{6}$", RegexOptions.Compiled | RegexOptions.Singleline);
        }

        /// <summary>
        /// Evaluates the goodness of a string for detecting SQL injection with the signature matcher. Uses length-based heuristics, regex checks
        /// and keyword searches to determine if the string would benefit from an evaluation by the signature matcher
        /// </summary>
        public static EvaluationResult Evaluate(string value, InputTraits traits)
        {
            // An empty or null value cannot carry an injection and skips all later checks.
            if (string.IsNullOrEmpty(value))
            {
                return EvaluationResult.DONT_CARE;
            }

            int length = value.Length;
            // Alphanumeric values shorter than three characters carry no SQL syntax, for example
            // "ab".
            if (length < 3 && ProtectHelper.HasTrait(traits, InputTraits.AlphanumericOnly))
            {
                return EvaluationResult.DONT_CARE;
            }

            // A three-character value is settled here by comment markers alone; for example "1--"
            // is watched and "abc" is not.
            if (length == 3)
            {
                if (StringUtil.ContainsAnyOf(value, COMMON_SQL_COMMENTS, StringComparison.CurrentCulture))
                {
                    return EvaluationResult.WORTH_WATCHING;
                }
                else
                {
                    return EvaluationResult.DONT_CARE;
                }
            }
            else if (length == 7)
            {
                // A seven-character hex colour such as "#a1B2c3" would otherwise match the "#"
                // keyword and the length rule, so it is ruled out first.
                if (ColorChecker(value))
                {
                    return EvaluationResult.DONT_CARE;
                }
            }

            // Any single heuristic is enough, and the cheaper checks come before the keyword
            // automaton.
            if (OrMatch(value) || ContainsKeyWords(value) || AlphaCheck(value) || HighKeywordHitRate(value))
            {
                return EvaluationResult.WORTH_WATCHING;
            }

            return EvaluationResult.DONT_CARE;
        }

        /// <summary>
        /// Checks if a string contains the word "or" followed by whitespace and further non-whitespace text.
        /// </summary>
        private static bool OrMatch(string value)
        {
            return OR_MATCHER.IsMatch(value);
        }

        /// <summary>
        /// Checks for certain suspected sql words, makes sure that they are not proceeded by a letter (i.e. selector, wherever, etc..)
        /// </summary>
        private static bool HighKeywordHitRate(string value)
        {
            // The matcher ignores case, so "SELECT" and "select" both match; only the left
            // boundary is tested, so "fromage" still counts.
            foreach (AhoCorasick.WordMatch match in AHO_KEYWORD_MATCHER.Search(value))
            {
                if (match.Index == 0)
                {
                    return true;
                }
                else if (!char.IsLetter(value[match.Index - 1]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks that a string is long enough and contains at least two high watch characters.
        /// </summary>
        private static bool AlphaCheck(string value)
        {
            // Two high-watch characters in a value of seven or more are enough, for example
            // "a'b=cde".
            return value.Length >= 7 && !(CountAbnormalChars(value, HIGH_WATCH_CHARS) < 2);
        }

        /// <summary>
        /// Searches for any of the keywords.
        /// </summary>
        private static bool ContainsKeyWords(string value)
        {
            // The check uses CurrentCulture comparison, and values under four characters are
            // ignored here because length 3 was already handled.
            return value.Length >= 4 && StringUtil.ContainsAnyOf(value, KEYWORDS, StringComparison.CurrentCulture);
        }

        private static bool ColorChecker(string value)
        {
            return COLOR_MATCHER.IsMatch(value);
        }

        private static int CountAbnormalChars(string value, char[] breakers)
        {
            int hits = 0;
            for (int i = 0; i < value.Length; i++)
            {
                if (Array.IndexOf(breakers, value[i]) >= 0)
                {
                    hits++;
                }
            }
            return hits;
        }
    }
}
