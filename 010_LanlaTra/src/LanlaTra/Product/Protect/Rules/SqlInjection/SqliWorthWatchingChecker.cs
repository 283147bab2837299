/*
 * Cheap check that labels an input value as worth watching or not for SQL injection. Empty values
 * and values with the AlphanumericOnly trait are dropped first, then very short values and
 * seven-character hex color codes. Any other value is worth watching if it has an "or" clause, a
 * comment marker, at least two suspicious characters, or a keyword not preceded by a letter.
 */
using System;
using System.Text.RegularExpressions;
using DalteNo.Utilities;
using DalteNo.Utilities.AhoCorasick;
using LanlaTra.Plugins.Rasp;

// ReSharper disable StringLiteralTypo
namespace LanlaTra.Product.Protect.Rules.SqlInjection;

public class SqliWorthWatchingChecker {

	private static readonly string[] OpeningComments = { "#", "--", "//", "/*" };
	private static readonly string[] SqlComments = { "#", "--", "//", "/*", "*/", "@@" };
	private static readonly char[] SuspiciousCharacters = { '`', '"', '\'', ';', '-', '%', ',', '(', ')', '|', '{', '}', '=' };
	private static readonly string[] SqlKeywords = { "alter", "begin", "between", "create", "case", "column_name",
		"current_user", "delete", "drop", "exec", "execute", "from", "group", "insert", "limit", "like", "merge", "order", "outfile",
		"select", "session_user", "syslogins", "update", "union", "where", "UTL_INADDR", "UTL_HTTP" };

	/// <summary>
	/// Finds all keyword occurrences in one case-insensitive pass.
	/// </summary>
	private static readonly AhoCorasickStringSearcher _keywordsDict = new(CharComparer.OrdinalIgnoreCase, SqlKeywords);
	/// <summary>
	/// Matches "or" as a whole word followed by whitespace and a non-space, as in "x or 1=1".
	/// </summary>
	private static readonly Regex OrClausePattern = new(@"\bor\s+\S+", RegexOptions.Compiled | RegexOptions.IgnoreCase);
	private static readonly Regex ColorCodePattern = new(@"^#[a-fA-F0-9]{6}$", RegexOptions.Compiled | RegexOptions.Singleline);

	public static EvaluationResult Evaluate(string value, InputTraits traits) {
		if (string.IsNullOrEmpty(value)) return EvaluationResult.DONT_CARE;

		// Inputs carrying the AlphanumericOnly trait are never watched.
		var numericDataInput = ProtectHelper.HasTrait(traits, InputTraits.AlphanumericOnly);
		if (numericDataInput) return EvaluationResult.DONT_CARE;

		var len = value.Length;
		switch (len) {
			case < 3:
				return EvaluationResult.DONT_CARE;
			// A three-character value is watched only if it contains an opening comment marker,
			// such as "a--".
			case 3:
				return StringUtil.ContainsAnyOf(value, OpeningComments) ? EvaluationResult.WORTH_WATCHING : EvaluationResult.DONT_CARE;
			// "#a1b2c3" returns early; a seven-character value that is not a color code falls
			// through to the general checks.
			case 7 when IsColorCode(value):
				return EvaluationResult.DONT_CARE;
		}

		return HasAnOrClause(value) || HasSqlComments(value) || HasSuspiciousCharacters(value) || HasSqlLanguageKeywords(value)
			? EvaluationResult.WORTH_WATCHING
			: EvaluationResult.DONT_CARE;
	}

	private static bool HasAnOrClause(string value) {
		return OrClausePattern.IsMatch(value);
	}

	private static bool HasSqlLanguageKeywords(string value) {
		foreach (var match in _keywordsDict.Search(value)) {
			// only match a word if it isn't preceded by a letter
			if (match.Index == 0 || !char.IsLetter(value[match.Index - 1])) {
				return true;
			}
		}

		return false;
	}

	private static bool HasSuspiciousCharacters(string value) {
		// "a=1;b=2" has '=', ';' and '=' for a count of 3, so it qualifies; shorter values never
		// qualify.
		return value.Length >= 7 && NumOfChars(value, SuspiciousCharacters) >= 2;
	}

	private static bool HasSqlComments(string value) {
		// The length floor leaves three-character values to the dedicated case in Evaluate.
		return value.Length >= 4 && StringUtil.ContainsAnyOf(value, SqlComments);
	}

	private static bool IsColorCode(string value) {
		return ColorCodePattern.IsMatch(value);
	}

	private static int NumOfChars(string value, char[] suspiciousCharacters) {
		int charFound = 0, index = 0;
		for (; index < value.Length; index++) {
			var c = value[index];
			var indexOf = Array.IndexOf(suspiciousCharacters, c);
			if (indexOf >= 0) charFound++;
		}

		return charFound;
	}

}
