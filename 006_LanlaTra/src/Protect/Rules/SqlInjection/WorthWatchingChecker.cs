/*
 * A cheap pre-filter that labels a user input value WORTH_WATCHING when it could carry SQL, and
 * DONT_CARE otherwise. Evaluate first applies length-based shortcuts, covering empty input, short
 * alphanumeric input, three-character input and hex colour codes. It then returns WORTH_WATCHING
 * if any of four heuristics hits: an or-clause, a comment token, two or more suspicious
 * characters, or a keyword at a word start. The patterns and the keyword searcher are static and
 * built once.
 */
using LanlaTra.Product.Protect.Rules;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using DalteNo.Utilities;
using DalteNo.Utilities.AhoCorasick;
using LanlaTra.Plugins.Rasp;

namespace LanlaTra.Protect.Rules.SqlInjection
{
    public class WorthWatchingChecker
    {
        private static readonly string[] OpeningComments = { "#", "--", "//", "/*" };
        /// <summary>
        /// A superset of OpeningComments that also includes a closing comment marker and the @@
        /// variable prefix, used only for values of four or more characters.
        /// </summary>
        private static readonly string[] SqlComments = { "#", "--", "//", "/*", "*/", "@@" };
        private static readonly char[] SuspiciousCharacters = { '`', '"', '\'', ';', '-', '%', ',', '(', ')', '|', '{', '}', '=' };
        private static readonly string[] SqlKeywords = { "alter", "begin", "between", "create", "case", "column_name", "current_user", "delete", "drop", "exec", "execute", "from", "group", "insert", "limit", "like", "merge", "order", "outfile", "select", "session_user", "syslogins", "update", "union", "where", "UTL_INADDR", "UTL_HTTP" };
        /// <summary>
        /// The Aho-Corasick searcher finds every keyword occurrence in one pass, comparing
        /// case-insensitively, so "SELECT" and "utl_http" both match.
        /// </summary>
        private static readonly AhoCorasickStringSearcher _keywordsDict = new AhoCorasickStringSearcher(CharComparer.OrdinalIgnoreCase, SqlKeywords);
        /// <summary>
        /// The word boundary stops matches inside words: "x or 1" matches, but "for x" and "color
        /// red" do not, because "or" follows a letter there.
        /// </summary>
        private static readonly Regex OrClausePattern = new Regex(@"\bor\s+\S+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex ColorCodePattern = new Regex("^#[a-fA-F0-9]{6}$", RegexOptions.Compiled | RegexOptions.Singleline);

        public static EvaluationResult Evaluate(string value, InputTraits traits)
        {
            if (string.IsNullOrEmpty(value))
            {
                return EvaluationResult.DONT_CARE;
            }

            int length = value.Length;
            if (length < 3 && ProtectHelper.HasTrait(traits, InputTraits.AlphanumericOnly))
            {
                return EvaluationResult.DONT_CARE;
            }

            if (length == 3)
            {
                if (StringUtil.ContainsAnyOf(value, OpeningComments, StringComparison.CurrentCulture))
                {
                    return EvaluationResult.WORTH_WATCHING;
                }

                return EvaluationResult.DONT_CARE;
            }

            // A value like "#1a2b3c" would otherwise hit the "#" comment check, so exact six-digit
            // hex colours are excused.
            if (length == 7 && IsColorCode(value))
            {
                return EvaluationResult.DONT_CARE;
            }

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
        /// A keyword counts only at the start of the value or after a non-letter, with no check on
        /// what follows it. So "1union" and "selection" match, but "unselect" does not, because the
        /// "n" before "select" is a letter.
        /// </summary>
        private static bool HasSqlLanguageKeywords(string value)
        {
            var dictResult = _keywordsDict.Search(value);
            return dictResult
                .Any(kw => kw.Index == 0 || !char.IsLetter(value[kw.Index - 1]));
        }

        private static bool HasSuspiciousCharacters(string value)
        {
            // Both gates must pass: "it's ok" has seven characters but only one apostrophe, so it
            // is ignored, while "'abc' x" has two quotes and is flagged.
            if (value.Length < 7)
            {
                return false;
            }
            if (NumOfChars(value, SuspiciousCharacters) < 2)
            {
                return false;
            }

            return true;
        }

        private static bool HasSqlComments(string value)
        {
            if (value.Length < 4)
            {
                return false;
            }

            // CurrentCulture comparison is applied to these ASCII tokens.
            return StringUtil.ContainsAnyOf(value, SqlComments, StringComparison.CurrentCulture);
        }

        private static bool IsColorCode(string value)
        {
            return ColorCodePattern.IsMatch(value);
        }

        /// <summary>
        /// Counts occurrences, not distinct characters, so "a''b" counts 2.
        /// </summary>
        private static int NumOfChars(string value, char[] suspiciousCharacters)
        {
            int found = 0;
            for (int i = 0; i < value.Length; i++)
            {
                if (System.Array.IndexOf(suspiciousCharacters, value[i]) >= 0)
                {
                    found++;
                }
            }

            return found;
        }
    }
}
