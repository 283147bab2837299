/*
 * Cheaply sorts an input value into "worth watching" or "don't care" for SQL injection before any
 * heavier analysis. Evaluate first rules out empty, alphanumeric-only, very short and colour-code
 * values. It then returns WORTH_WATCHING if any of four pattern checks succeeds: an "or" clause,
 * comment markers, two or more suspicious characters, or a SQL keyword. The keyword searcher and
 * the regexes are static and shared by every call.
 */
using DalteNo.Utilities;
using LanlaTra.Utilities.AhoCorasick;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace LanlaTra.Protect.Rules.SqlInjection;

public class SqliWorthWatchingChecker
{
    private static readonly string[] OpeningComments = { "#", "--", "//", "/*" };
    private static readonly string[] SqlComments = { "#", "--", "//", "/*", "*/", "@@" };
    private static readonly char[] SuspiciousCharacters = { '`', '"', '\'', ';', '-', '%', ',', '(', ')', '|', '{', '}', '=' };
    private static readonly string[] SqlKeywords = { "alter", "begin", "between", "create", "case", "column_name", "current_user", "delete", "drop", "exec", "execute", "from", "group", "insert",
        "limit", "like", "merge", "order", "outfile",  "select", "session_user", "syslogins", "update", "union", "where", "UTL_INADDR", "UTL_HTTP"};
    /// <summary>
    /// Built once over SqlKeywords with case-insensitive comparison, so "SELECT" and "select" are
    /// found alike.
    /// </summary>
    private static readonly AhoCorasickStringSearcher _keywordsDict = new AhoCorasickStringSearcher(CharComparer.OrdinalIgnoreCase, SqlKeywords);
    private static readonly Regex OrClausePattern = new Regex(@"\bor\s+\S+", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex ColorCodePattern = new Regex(@"^#[a-fA-F0-9]{6}$", RegexOptions.Compiled | RegexOptions.Singleline);

    public static EvaluationResult Evaluate(string value, InputTraits traits)
    {
        if (string.IsNullOrEmpty(value))
        {
            return EvaluationResult.DONT_CARE;
        }

        if (ProtectHelper.HasTrait(traits, InputTraits.AlphanumericOnly))
        {
            return EvaluationResult.DONT_CARE;
        }

        // placing quickest checks first improves performance which is very important here.
        var valueLength = value.Length;
        // Values of one or two characters are never watched.
        if (valueLength < 3)
        {
            return EvaluationResult.DONT_CARE;
        }

        // A three-character value is watched only when it contains a comment opener. For example,
        // "1--" is watched, while "a;b" is not.
        if (valueLength == 3)
        {
            if (value.ContainsAnyOf(OpeningComments, StringComparison.Ordinal))
            {
                return EvaluationResult.WORTH_WATCHING;
            }
            return EvaluationResult.DONT_CARE;
        }

        // Seven-character hex colours such as "#1a2b3c" are dropped here, because they would
        // otherwise trip the '#' comment check.
        if (valueLength == 7 && IsColorCode(value))
        {
            return EvaluationResult.DONT_CARE;
        }

        // The checks short-circuit left to right, so the first match ends the evaluation.
        bool shouldWatch = HasAnOrClause(value) || HasSqlComments(value) || HasSuspiciousCharacters(value) || HasSqlLanguageKeywords(value);

        return shouldWatch ? EvaluationResult.WORTH_WATCHING : EvaluationResult.DONT_CARE;
    }

    private static bool HasAnOrClause(string value)
    {
        // "or" must start a word and be followed by whitespace and a non-space, so "1 or 1=1"
        // matches while "color" and "or" alone do not.
        return OrClausePattern.IsMatch(value);
    }

    private static bool HasSqlLanguageKeywords(string value)
    {
        var words = _keywordsDict.Search(value);
        // A match counts only at the start of the value or after a non-letter. For example,
        // "1;drop" counts, but "xdrop" does not. The character after the match is not checked.
        return words.Any(word => word.Index == 0 || !char.IsLetter(value[word.Index - 1]));
    }

    private static bool HasSuspiciousCharacters(string value)
    {
        // Every occurrence is counted, repeats included, so "a'b'cde" (length 7, two quotes) is
        // watched, while values of length 4 to 6 never pass this check.
        return value.Length >= 7 && NumOfChars(value, SuspiciousCharacters) >= 2;
    }

    private static bool HasSqlComments(string value)
    {
        return value.Length >= 4 && value.ContainsAnyOf(SqlComments, StringComparison.Ordinal);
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
            var character = value[index];
            // Array.IndexOf returns -1 for characters outside the set, and those characters are
            // skipped.
            if (Array.IndexOf(suspiciousCharacters, character) < 0)
            {
                continue;
            }
            count++;
        }

        return count;
    }
}
