/*
 * Gives a cheap first-pass screen for SQL-like input, returning WORTH_WATCHING or DONT_CARE. Null,
 * empty and alphanumeric-only inputs are ignored, and length gates run next. Values under 3
 * characters are ignored, values of exactly 3 count only if they hold a comment opener, and a
 * 7-character hex colour code is ignored. Any other value is flagged by an "or" followed by text,
 * comment markers, two or more suspicious characters, or a SQL keyword not preceded by a letter. A
 * static Aho-Corasick searcher, built case-insensitively in the static constructor, performs the
 * keyword search.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using DalteNo.Utilities;
using LanlaTra.Utilities.AhoCorasick;

namespace LanlaTra.Protect.Rules.SqlInjection
{
    public class SqliWorthWatchingChecker
    {
        private static readonly string[] OpeningComments = { "#", "--", "//", "/*" };
        private static readonly string[] SqlComments = { "#", "--", "//", "/*", "*/", "@@" };
        private static readonly char[] SuspiciousCharacters = { '`', '"', '\'', ';', '-', '%', ',', '(', ')', '|', '{', '}', '=' };
        private static readonly string[] SqlKeywords = { "alter", "begin", "between", "create", "case", "column_name", "current_user",
            "delete", "drop", "exec", "execute", "from", "group", "insert", "limit", "like", "merge", "order", "outfile",
            "select", "session_user", "syslogins", "update", "union", "where", "UTL_INADDR", "UTL_HTTP" };

        private static readonly AhoCorasickStringSearcher _keywordsDict;

        private static readonly Regex OrClausePattern =
            new Regex(@"\bor\s+\S+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex ColorCodePattern =
            new Regex(@"^#[a-fA-F0-9]{6}$", RegexOptions.Compiled | RegexOptions.Singleline);

        public static EvaluationResult Evaluate(string value, InputTraits traits)
        {
            if (string.IsNullOrEmpty(value))
                return EvaluationResult.DONT_CARE;

            if (ProtectHelper.HasTrait(traits, InputTraits.AlphanumericOnly))
                return EvaluationResult.DONT_CARE;

            var valueLength = value.Length;
            switch (valueLength)
            {
                // For example, "ab" and "abc" return DONT_CARE, while "--x" contains "--" and
                // returns WORTH_WATCHING.
                case var _ when valueLength < 3:
                    return EvaluationResult.DONT_CARE;
                case 3:
                    if (StringUtil.ContainsAnyOf(value, OpeningComments))
                        return EvaluationResult.WORTH_WATCHING;
                    return EvaluationResult.DONT_CARE;
                // "#a1b2c3" is exempt even though "#" is a comment marker; other 7-character
                // values fall through to the checks below.
                case 7 when IsColorCode(value):
                    return EvaluationResult.DONT_CARE;
            }

            //Any input with an OR clause as it can lead to auth bypasses
            if (HasAnOrClause(value)
                || HasSqlComments(value)
                || HasSuspiciousCharacters(value)
                || HasSqlLanguageKeywords(value))
            {
                return EvaluationResult.WORTH_WATCHING;
            }

            return EvaluationResult.DONT_CARE;
        }

        private static bool HasAnOrClause(string value)
        {
            // "x or 1=1" matches. "color" does not, because "or" needs a word boundary before it
            // and whitespace plus text after it.
            return OrClausePattern.IsMatch(value);
        }

        private static bool HasSqlLanguageKeywords(string value)
        {
            foreach (WordMatch wordMatch in _keywordsDict.Search(value))
            {
                // A keyword directly after a letter is skipped, so "reselect" ignores "select".
                // Letters after the keyword do not matter, so "fromage" still matches "from".
                if (wordMatch.Index > 0 && char.IsLetter(value[wordMatch.Index - 1]))
                    continue;

                return true;
            }
            return false;
        }

        private static bool HasSuspiciousCharacters(string value)
        {
            // For example, "a=b;c12" is 7 long and holds "=" and ";", so it returns true; shorter
            // values never count.
            return value.Length >= 7
                    && NumOfChars(value, SuspiciousCharacters) >= 2;
        }

        private static bool HasSqlComments(string value)
        {
            return value.Length >= 4
                    && StringUtil.ContainsAnyOf(value, SqlComments);
        }

        private static bool IsColorCode(string value)
        {
            return ColorCodePattern.IsMatch(value);
        }

        private static int NumOfChars(string value, char[] suspiciousCharacters)
        {
            var count = 0;
            for (var index = 0; index < value.Length; index++)
            {
                // Each occurrence is counted, so two apostrophes alone reach the threshold of 2.
                if (Array.IndexOf(suspiciousCharacters, value[index]) >= 0)
                    count++;
            }
            return count;
        }

        static SqliWorthWatchingChecker()
        {
            _keywordsDict = new AhoCorasickStringSearcher(CharComparer.OrdinalIgnoreCase,
                SqlKeywords);
        }
    }
}
