using DalteNo.Logs;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Exceptions;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions
{
	/// <summary>
	/// T-SQL LIKE binary condition class.
	/// </summary>
	public class LikeCondition : ConditionSqlExpression
	{
		public override string ConditionName { get; set; } = "LIKE";

		private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(LikeCondition));

		public SqlExpression Left { get; set; }
		public SqlExpression Right { get; set; }
		public SqlExpression EscapeExpression { get; set; }

		/// <inheritdoc />
		public override void AddExpression(SqlExpression expression)
		{
			// The first operand becomes Left, the second the pattern, the third the optional
			// ESCAPE value; a fourth throws before being stored.
			switch (Expressions.Count)
			{
				case 0:
					Left = expression;
					break;
				case 1:
					Right = expression;
					break;
				case 2:
					EscapeExpression = expression;
					break;
				default:
					throw new InvalidExpressionException(
						$"Expected only two expressions for this operator '{ConditionName}', but got more than two.");
			}

			// Storing in the base list after the switch keeps Expressions.Count equal to the
			// number of operands assigned so far.
			base.AddExpression(expression);
		}

		protected override SqlExpression Reduce(ConditionParameters parameters)
		{
			var hasUnknowns = parameters.ContainsUnknowns;
			if (hasUnknowns)
				return base.Reduce(parameters);

			// LIKE needs an input and a pattern, plus at most an escape; any other count stays
			// unreduced.
			if (parameters.Count < 2)
				return base.Reduce(parameters);
			if (parameters.Count > 3)
				return base.Reduce(parameters);

			// Only string constants can be matched; a non-string operand leaves the condition
			// unreduced.
			var foundInput = parameters.TryGetReduced(0, out StringConstantSqlExpression input);
			if (!foundInput)
				return base.Reduce(parameters);

			var foundPattern = parameters.TryGetReduced(1, out StringConstantSqlExpression pattern);
			if (!foundPattern)
				return base.Reduce(parameters);

			char? escape = null;
			// A missing or empty escape value means no escape character; only the first character
			// of a longer value is used, so 'ab' escapes with 'a'.
			var foundEscape = parameters.TryGetReduced(2, out StringConstantSqlExpression escapeExpr);
			if (foundEscape)
			{
				var escapeValue = escapeExpr.Value;
				if (escapeValue == null)
					escapeValue = "";

				escape = escapeValue.Length > 0 ? escapeValue[0] : (char?) null;
			}

			// Null means the pattern could not become a regex or the match timed out, and the
			// condition stays unreduced instead of guessing.
			var result = InputMatchesPattern(input.Value, pattern.Value, escape);
			if (result.HasValue)
			{
				return new BooleanConstantSqlExpression { Value = result.Value };
			}

			return base.Reduce(parameters);
		}

		/// <summary>
		/// T-SQL LIKE input / pattern matcher.
		/// </summary>
		/// <param name="input"></param>
		/// <param name="pattern"></param>
		/// <param name="escape"></param>
		/// <returns></returns>
		private static bool? InputMatchesPattern(string input, string pattern, char? escape)
		{
			var tokens = TokenizeString(pattern, escape);
			var regexStr = BuildRegexString(tokens);

			Regex regex;
			try
			{
				// IgnoreCase with CultureInvariant gives case-insensitive matching that does not
				// depend on the current culture.
				regex = new Regex(regexStr, RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.Singleline, TimeSpan.FromMilliseconds(100));
			}
			catch (ArgumentException e)
			{
				Logger.Warn(e, "Failed to build a regex engine around input pattern, semantic analysis disregard expression. Context will be logged to TRACE.");
				Logger.Debug(() => $"Given the pattern '{pattern}', the regex string '{regexStr}' was built, but failed to be parsed by the regex engine.");
				return null;
			}

			try
			{
				return regex.IsMatch(input);
			}
			catch (RegexMatchTimeoutException e)
			{
				Logger.Warn(e, "Regex match timed out, semantic analysis disregard expression.");
				return null;
			}
		}

		private struct Token
		{
			public TokenType Type { get; }

			public char Value { get; }

			public Token(TokenType type, char value)
			{
				Type = type;
				Value = value;
			}

			public override string ToString()
			{
				return $"{Value} ({Type})";
			}
		}

		/*
		 * LIKE PATTERN DEFINITIONS
		 *
		 * Pattern is defined as:
		 *
		 * '%'			-- i.e., zero or more characters (corresponding RE ".*")
		 * '_'			-- single character (corresponding RE ".")
		 * Literal 		-- normal characters correspond 
		 * [^e1-e2] 	-- a character set including ranges (e.g., "a-z") and exclusions (e.g., "^d")
		 */

		/// <summary>
		/// Token type used for pattern-tokenizer.
		/// </summary>
		private enum TokenType
		{
			Unknown,
			Literal,
			Escape,
			SetStart,
			SetEnd,
			Range,
			Not,
			SingleCharacter,
			ZeroOrMoreCharacters
		}


		/// <summary>
		/// Tokenizes a T-SQL LIKE pattern into a stream of well-identified tokens. Begins by analyzing the first
		/// character, and further analysis of the string is performed by means of state-varying high-level constructs,
		/// like set and range demarcators.
		/// </summary>
		/// <param name="pattern"></param>
		/// <param name="escape"></param>
		/// <returns></returns>
		private static IEnumerable<Token> TokenizeString(string pattern, char? escape)
		{
			// inSet makes ']', '^' and '-' special only between '[' and ']'; escapeNext forces the
			// next character to be a Literal.
			bool inSet = false, escapeNext = false;

			var current = pattern;
			for (var i = 0; i < current.Length; i++)
			{
				var c = current[i];
				var currentToken = TokenType.Unknown;
				// The do/while(false) gives one-pass break semantics, so the first matching rule
				// decides the token type.
				do
				{
					// Escape character
					if (!escapeNext && escape.HasValue && escape.Value.Equals(c))
					{
						currentToken = TokenType.Escape;
						escapeNext = true;
						break;
					}

					if (!escapeNext && c.Equals('['))
					{
						currentToken = TokenType.SetStart;
						inSet = true;
						break;
					}

					if (!escapeNext && inSet)
						if (c.Equals(']'))
						{
							currentToken = TokenType.SetEnd;
							inSet = false;
							break;
						}

					if (!escapeNext && inSet)
						if (c.Equals('^'))
						{
							currentToken = TokenType.Not;
							break;
						}

					if (!escapeNext && inSet)
						if (c.Equals('-'))
						{
							currentToken = TokenType.Range;
							break;
						}

					if (!escapeNext && !inSet)
					{
						// Microsoft's single match
						if (c.Equals('_'))
						{
							currentToken = TokenType.SingleCharacter;
							break;
						}

						// Microsoft's zero or more
						if (c.Equals('%'))
						{
							currentToken = TokenType.ZeroOrMoreCharacters;
							break;
						}
					}

					// If we get here, indicate it's either escaped or a literal.
					currentToken = TokenType.Literal;
					escapeNext = false;

				} while (false);

				// The escape character itself emits no token; only the character it protects is
				// output.
				if (currentToken == TokenType.Escape)
					continue;

				yield return new Token(currentToken, c);
			}
		}

		/// <summary>
		/// Provided a stream of LIKE condition Tokens, this method builds a <see cref="Regex"/> string that's ready to be loaded
		/// into a <see cref="Regex"/> engine.
		/// </summary>
		/// <param name="tokens"></param>
		/// <returns></returns>
		private static string BuildRegexString(IEnumerable<Token> tokens)
		{
			var stringBuilder = new StringBuilder();

			// Add the opening string terminator.
			stringBuilder.Append('^');
			foreach (var token in tokens)
			{
				switch (token.Type)
				{
					case TokenType.Literal:
						// Literals are regex-escaped, so '.' or '*' in a LIKE pattern match only
						// themselves; for example, 'a.b' becomes '^a\.b$'.
						stringBuilder.Append(Regex.Escape(token.Value.ToString()));
						break;
					case TokenType.SetStart:
						stringBuilder.Append('[');
						break;
					case TokenType.SetEnd:
						stringBuilder.Append(']');
						break;
					case TokenType.Range:
						stringBuilder.Append('-');
						break;
					case TokenType.Not:
						stringBuilder.Append('^');
						break;
					case TokenType.SingleCharacter:
						stringBuilder.Append('.');
						break;
					case TokenType.ZeroOrMoreCharacters:
						stringBuilder.Append(".*");
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}
			}

			// Add closing string terminator.
			stringBuilder.Append('$');
			return stringBuilder.ToString();
		}
	}
}
