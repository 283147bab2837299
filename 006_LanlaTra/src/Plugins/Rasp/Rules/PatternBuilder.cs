/*
 * Builds a regular expression by appending fragments to one StringBuilder through chained calls,
 * each of which returns the same builder. The fragments appear in the pattern in the order the
 * methods are called. Literal text goes through Escape, which backslash-escapes each character
 * listed in EscapeChars. Class and pattern arguments are appended raw. Build compiles the text
 * with IgnoreCase, Compiled and Singleline, so '.' also matches newlines.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace LanlaTra.Plugins.Rasp.Rules
{
	public class PatternBuilder
	{
		private const string QuotePattern = "('|\"|`|‘)";

		private const string Whitespaces = "\\s*";

		private const string WhitespacesRequired = "\\s+";

		private const string BlockCommentsAndSpaces = "(?:\\s*)(?:\\/\\*.*\\*\\/)?(?:\\s*)";

		/// <summary>
		/// Holds the accumulated pattern for all chained calls. Build reads it without resetting
		/// it, so calls made after Build extend the same text.
		/// </summary>
		private StringBuilder pattern;

		public PatternBuilder()
		{
			this.pattern = new StringBuilder(128);
		}

		public PatternBuilder SomeOrNoBlockCommentsAndSpaces()
		{
			this.pattern.Append("(?:\\s*)(?:\\/\\*.*\\*\\/)?(?:\\s*)");
			return this;
		}

		public PatternBuilder ZeroOrMoreSpaces()
		{
			this.pattern.Append("\\s*");
			return this;
		}

		public PatternBuilder AtLeastOneSpace()
		{
			this.pattern.Append("\\s+");
			return this;
		}

		public PatternBuilder Quote()
		{
			this.pattern.Append("('|\"|`|‘)");
			return this;
		}

		public PatternBuilder JavascriptVariableIdentifiers()
		{
			this.pattern.Append("[a-zA-Z0-9_]+");
			return this;
		}

		public PatternBuilder AnyOfTheseStringLiterals(params string[] patterns)
		{
			// Produces a capturing alternation of escaped literals; for example ("a.b", "c")
			// yields "(a\.b|c)". The trailing '|' is removed only when at least one literal was
			// added, so an empty array yields "()", which matches the empty string.
			StringBuilder stringBuilder = new StringBuilder(64);
			stringBuilder.Append("(");
			foreach (string value in patterns)
			{
				stringBuilder.Append(PatternBuilder.Escape(value));
				stringBuilder.Append("|");
			}
			if (patterns.Length != 0)
			{
				stringBuilder.Remove(stringBuilder.Length - 1, 1);
			}
			stringBuilder.Append(")");
			this.pattern.Append(stringBuilder.ToString());
			return this;
		}

		/// <summary>
		/// Will match any of the string patterns at most one time, or not at all
		/// </summary>
		public PatternBuilder AnyOrNoneOfTheseStringLiterals(params string[] patterns)
		{
			StringBuilder stringBuilder = new StringBuilder(64);
			stringBuilder.Append("(");
			foreach (string value in patterns)
			{
				stringBuilder.Append(PatternBuilder.Escape(value));
				stringBuilder.Append("|");
			}
			if (patterns.Length != 0)
			{
				stringBuilder.Remove(stringBuilder.Length - 1, 1);
			}
			stringBuilder.Append(")");

			// Appending "{0,1}" makes the whole group optional; for example ("or", "and") becomes
			// "(or|and){0,1}".
			stringBuilder.Append("{0,1}");
			this.pattern.Append(stringBuilder.ToString());
			return this;
		}

		public PatternBuilder Anything()
		{
			this.pattern.Append(".*");
			return this;
		}

		public PatternBuilder AnythingExcept(string str)
		{
			// Yields one arbitrary character followed by a run of characters not in str; for
			// example AnythingExcept(";") appends ".[^;]*".
			this.pattern.Append(".[^" + Escape(str) + "]*");
			return this;
		}

		public PatternBuilder AnythingThenLiterally(string str)
		{
			return Anything().Literally(str);
		}

		public PatternBuilder AnyCombinationOfClasses(params string[] classes)
		{
			StringBuilder stringBuilder = new StringBuilder(64);
			stringBuilder.Append("(");
			foreach (string value in classes)
			{
				// Entries are wrapped in brackets without escaping, so callers pass class
				// contents; for example ("a-z", "0-9") gives "([a-z]|[0-9])".
				stringBuilder.Append("[");
				stringBuilder.Append(value);
				stringBuilder.Append("]");
				stringBuilder.Append("|");
			}
			if (classes.Length != 0)
			{
				stringBuilder.Remove(stringBuilder.Length - 1, 1);
			}
			stringBuilder.Append(")");
			this.pattern.Append(stringBuilder.ToString());
			return this;
		}

		public virtual PatternBuilder Literally(string str)
		{
			this.pattern.Append(PatternBuilder.Escape(str));
			return this;
		}

		public virtual PatternBuilder SomeOrNoneOfThese(string chars)
		{
			this.pattern.Append("[");
			this.pattern.Append(chars);
			this.pattern.Append("]*");
			return this;
		}

		public virtual PatternBuilder LowercaseLettersOfAtLeast(int cnt)
		{
			// cnt becomes the minimum repetition count, so 3 gives "[a-z]{3,}". Because Build sets
			// IgnoreCase, uppercase letters also match.
			this.pattern.Append("[a-z]{" + cnt + ",}");
			return this;
		}

		public virtual PatternBuilder NumbersAndLetters(bool atLeastOne)
		{
			this.pattern.Append("[a-zA-Z0-9]");
			if (atLeastOne)
			{
				this.pattern.Append("+");
			}
			else
			{
				this.pattern.Append("*");
			}
			return this;
		}

		/// <summary>
		/// '/' is not in this set, so Literally passes it through unescaped.
		/// </summary>
		private static readonly char[] EscapeChars = new char[15]
		{
			'\\', '[', ']', '^', '(', ')', '-', '.', '?', '|',
			'{', '}', '+', '*', '$'
		};

		private static string Escape(string str)
		{
			// A capacity of twice the input length covers the case where every character needs a
			// backslash. A null str throws on the Length access.
			StringBuilder stringBuilder = new StringBuilder(str.Length * 2);
			char[] array = str.ToCharArray();
			foreach (char c in array)
			{
				if (PatternBuilder.RequiresEscape(c))
				{
					stringBuilder.Append('\\');
				}
				stringBuilder.Append(c);
			}
			return stringBuilder.ToString();
		}

		private static bool RequiresEscape(char c)
		{
			return Array.IndexOf(EscapeChars, c) >= 0;
		}

		public Regex Build()
		{
			// IgnoreCase applies to the whole pattern, escaped literals included.
			return new Regex(this.pattern.ToString(), RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
		}

		public PatternBuilder LettersAtLeast(int cnt)
		{
			this.pattern.Append("[a-zA-Z]{" + cnt + ",}");
			return this;
		}

		public PatternBuilder MatchesOneOfThesePatterns(params string[] patterns)
		{
			StringBuilder stringBuilder = new StringBuilder(64);
			stringBuilder.Append("(");
			foreach (string value in patterns)
			{
				// Patterns are inserted verbatim, unlike AnyOfTheseStringLiterals, so any regex
				// syntax in them stays active.
				stringBuilder.Append(value);
				stringBuilder.Append("|");
			}
			if (patterns.Length != 0)
			{
				stringBuilder.Remove(stringBuilder.Length - 1, 1);
			}
			stringBuilder.Append(")");
			this.pattern.Append(stringBuilder.ToString());
			return this;
		}
	}
}
