using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using DalteNo.Logs;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using NLog;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions
{
    /// <summary>
    /// A binary SQL expression type for determining if a given input string
    /// matches a pattern.
    ///
    /// Reference: https://www.w3schools.com/sql/sql_like.asp
    /// </summary>
    public class LikeCondition : ConditionSqlExpression
    {
        public override string ConditionName { get; set; } = "LIKE";

        public SqlExpression Left { get; set; }

        public SqlExpression Right { get; set; }

        public SqlExpression EscapeExpression { get; set; }

        /// <summary>
        /// Children fill slots in arrival order, checked before the base call adds them: the first
        /// is the input text, the second the pattern, the third the optional escape. A fourth
        /// throws.
        /// </summary>
        public override void AddExpression(SqlExpression expression)
        {
            switch (Expressions.Count)
            {
                case 0:
                {
                    Left = expression;
                    break;
                }

                case 1:
                {
                    Right = expression;
                    break;
                }

                case 2:
                {
                    EscapeExpression = expression;
                    break;
                }

                default:
                {
                    throw new InvalidExpressionException($"Expected only two expressions for this operator '{ConditionName}', but got more than two.");
                }
            }

            base.AddExpression(expression);
        }

        /// <summary>
        /// Folds to a boolean constant only when the input and pattern reduce to string constants
        /// and the regex builds. Every other case is left to generic reduction.
        /// </summary>
        protected override SqlExpression Reduce(ConditionParameters parameters)
        {
            if (parameters.ContainsUnknowns || parameters.Count < 2 || parameters.Count > 3)
            {
                return base.Reduce(parameters);
            }

            if (!parameters.TryGetReduced<StringConstantSqlExpression>(0, out var input)
                || !parameters.TryGetReduced<StringConstantSqlExpression>(1, out var pattern))
            {
                return base.Reduce(parameters);
            }

            // Only the first character of the escape text is used. Null or empty escape text, or a
            // third operand that isn't a string constant, means there is no escape character.
            char? escape = null;
            if (parameters.TryGetReduced<StringConstantSqlExpression>(2, out var escapeExpression))
            {
                var escapeText = escapeExpression.Value ?? "";
                escape = escapeText.Length > 0 ? escapeText[0] : default(char?);
            }

            var result = InputMatchesPattern(input.Value, pattern.Value, escape);
            if (result.HasValue)
            {
                return new BooleanConstantSqlExpression { Value = result.Value };
            }

            // A null result means the regex could not be built or timed out, so the expression stays
            // unreduced.
            return base.Reduce(parameters);
        }

        /// <summary>
        /// Checks to see if input matches a regex pattern that was built using the
        /// given pattern string and escape char.
        /// </summary>
        /// <param name="input">The SQL input string.</param>
        /// <param name="pattern">The input's expected pattern.</param>
        /// <param name="escape">Character to prepend to input to be escaped.</param>
        /// <returns>True iff input matches pattern. Null if an error occured.</returns>
        private static bool? InputMatchesPattern(string input, string pattern, char? escape)
        {
            // TokenizeString is lazy, so the pattern is only walked while BuildRegexString
            // enumerates it. For example, "a%b_" becomes "^a.*b.$" and "[a-c]%" becomes
            // "^[a-c].*$".
            var tokens = TokenizeString(pattern, escape);
            var regexStr = BuildRegexString(tokens);

            Regex regex = null;
            try
            {
                // IgnoreCase makes matching case-insensitive, and CultureInvariant keeps that case
                // folding independent of the current culture. Singleline lets "." match '\n', so
                // % and _ match a newline too.
                regex = new Regex(regexStr, RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase | RegexOptions.Singleline, TimeSpan.FromMilliseconds(100));
            }
            catch (ArgumentException ex)
            {
                // An unbalanced set such as "[abc" yields "^[abc$", which the regex parser rejects
                // with an ArgumentException.
                Logger.Warn(ex, "Failed to build a regex engine around input pattern, semantic analysis disregard expression. Context will be logged to TRACE.");
                // The lambda keeps the message from being built unless debug logging is enabled.
                Logger.Debug(() => "Given the pattern '" + pattern + "', the regex string '" + regexStr + "' was built, but failed to be parsed by the regex engine.");
            }

            if (regex == null)
            {
                return null;
            }

            try
            {
                return regex.IsMatch(input);
            }
            catch (RegexMatchTimeoutException ex)
            {
                Logger.Warn(ex, "Regex match timed out, semantic analysis disregard expression.");
                return null;
            }
        }

        /// <summary>
        /// Tokenize the given SQL LIKE pattern into a collection of tokens
        /// for further analysis.
        /// </summary>
        /// <param name="pattern">
        /// A string comprised of the following:
        ///
        /// %                       Represents zero or more characters
        /// _                       Represents a single character
        /// <pre>[&lt;charlist&gt;]</pre>      Any character in the given list
        /// <pre>[^&lt;charlist&gt;]</pre>     Not any character in the given list
        /// <pre>[&lt;a&gt;-&lt;b&gt;]</pre>      Any character within the given range
        /// escape + (any char)     Used to escape a given special character
        /// Literal                 Any single character that occurs is to be
        ///                         interpreted as a literal
        /// </param>
        /// <param name="escape">Character to prepend to input to be escaped.</param>
        /// <returns>A collection of tokens.</returns>
        private static IEnumerable<Token> TokenizeString(string pattern, char? escape)
        {
            // escaped is true only for the single character after an escape character. inSet
            // tracks an open '[' so that ']', '^' and '-' are special only inside a set.
            var escaped = false;
            var inSet = false;
            for (var i = 0; i < pattern.Length; i++)
            {
                var c = pattern[i];
                TokenType tokenType;
                // The escape check comes first, so an escape character equal to '[', '_' or '%'
                // acts as the escape rather than with its usual meaning.
                if (!escaped && escape.HasValue && escape.Value == c)
                {
                    tokenType = TokenType.Escape;
                    escaped = true;
                }
                else if (!escaped && c == '[')
                {
                    tokenType = TokenType.SetStart;
                    inSet = true;
                }
                else if (!escaped && inSet && c == ']')
                {
                    tokenType = TokenType.SetEnd;
                    inSet = false;
                }
                else if (!escaped && inSet && c == '^')
                {
                    tokenType = TokenType.Not;
                }
                else if (!escaped && inSet && c == '-')
                {
                    tokenType = TokenType.Range;
                }
                else if (!escaped && !inSet && c == '_')
                {
                    tokenType = TokenType.SingleCharacter;
                }
                else if (!escaped && !inSet && c == '%')
                {
                    tokenType = TokenType.ZeroOrMoreCharacters;
                }
                else
                {
                    // Anything unmatched, including the character after an escape, is a literal
                    // and clears escaped. With '!' as the escape, "10!%" yields the literals 1, 0
                    // and % and matches only "10%".
                    tokenType = TokenType.Literal;
                    escaped = false;
                }

                // Escape characters are dropped from the output, and one at the end of the pattern
                // vanishes.
                if (tokenType == TokenType.Escape)
                {
                    continue;
                }

                yield return new Token(tokenType, c);
            }
        }

        /// <summary>
        /// Assumes the given character collection represents a single
        /// regex-escaped string, and is formatted to be used as the input
        /// <see cref="String"/> for an instance of the
        /// <see cref="Regex"/> class.
        ///
        /// See the remarks section of the Regex class for an overview:
        /// https://msdn.microsoft.com/en-us/library/system.text.regularexpressions.regex(v=vs.110).aspx
        /// </summary>
        /// <remarks>
        /// This method will attempt to build an escaped regex string from
        /// a SQL LIKE pattern. The created regex string should only be used in
        /// applications if this method finished without throwing any exceptions.
        /// </remarks>
        private static string BuildRegexString(IEnumerable<Token> tokens)
        {
            var stringBuilder = new StringBuilder();
            // Anchoring both ends makes the whole input match the pattern, as LIKE does, rather
            // than any substring.
            stringBuilder.Append("^");

            foreach (var token in tokens)
            {
                switch (token.Type)
                {
                    case TokenType.Literal:
                    {
                        // Regex.Escape keeps characters such as '.', '*' or '(' literal.
                        stringBuilder.Append(Regex.Escape(token.Value.ToString()));
                        break;
                    }

                    case TokenType.SetStart:
                    {
                        stringBuilder.Append("[");
                        break;
                    }

                    case TokenType.SetEnd:
                    {
                        stringBuilder.Append("]");
                        break;
                    }

                    case TokenType.Range:
                    {
                        stringBuilder.Append("-");
                        break;
                    }

                    case TokenType.Not:
                    {
                        stringBuilder.Append("^");
                        break;
                    }

                    case TokenType.SingleCharacter:
                    {
                        stringBuilder.Append(".");
                        break;
                    }

                    case TokenType.ZeroOrMoreCharacters:
                    {
                        stringBuilder.Append(".*");
                        break;
                    }

                    default:
                    {
                        // Reached only for Unknown or Escape, and Escape tokens are never yielded
                        // by TokenizeString.
                        throw new ArgumentOutOfRangeException();
                    }
                }
            }

            stringBuilder.Append("$");
            return stringBuilder.ToString();
        }

        private static readonly ILogger Logger = NLogManager.CreateLogger("LikeCondition");

        private struct Token
        {
            public TokenType Type { get; }

            /// <summary>
            /// The pattern character the token came from.
            /// </summary>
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

        private enum TokenType
        {
            /// <summary>
            /// Default value of the enum; BuildRegexString throws on it.
            /// </summary>
            Unknown,

            Literal,

            Escape,

            /// <summary>[</summary>
            SetStart,

            /// <summary>]</summary>
            SetEnd,

            /// <summary>-</summary>
            Range,

            /// <summary>^</summary>
            Not,

            /// <summary>_</summary>
            SingleCharacter,

            /// <summary>%</summary>
            ZeroOrMoreCharacters,
        }
    }
}
