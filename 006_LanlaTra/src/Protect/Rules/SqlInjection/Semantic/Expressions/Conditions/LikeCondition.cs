/*
 * Folds a LIKE condition into a boolean constant when the input and the pattern are both known
 * strings, by turning the SQL pattern into an anchored .NET regex and matching the input against
 * it. Reduce takes an optional escape character from a third string operand. TokenizeString
 * classifies each pattern character, BuildRegexString maps the tokens to regex syntax, and
 * InputMatchesPattern compiles and runs the regex under a time limit. A failure at any step yields
 * null, and the condition is then left to the base reduction.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using DalteNo.Logs;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using NLog;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions
{
    // T-SQL reference: https://docs.microsoft.com/en-us/sql/t-sql/language-elements/like-transact-sql
    // MySQL reference: https://dev.mysql.com/doc/refman/8.0/en/pattern-matching.html
    // Oracle reference: https://docs.oracle.com/en/database/oracle/oracle-database/19/sqlrf/Pattern-matching-Conditions.html#GUID-5751F6F0-76F6-4D7A-8841-E73276272A28
    // Postgres reference: https://www.postgresql.org/docs/9.0/functions-matching.html
    public class LikeCondition : ConditionSqlExpression
    {
        public SqlExpression Left { get; set; }

        public SqlExpression Right { get; set; }

        public SqlExpression EscapeExpression { get; set; }

        /// <summary>
        /// Operands land in Left, Right and EscapeExpression by arrival order; a fourth operand
        /// throws before it is added.
        /// </summary>
        public override void AddExpression(SqlExpression expression)
        {
            switch (Expressions.Count)
            {
                case 0:
                    this.Left = expression;
                    break;
                case 1:
                    this.Right = expression;
                    break;
                case 2:
                    this.EscapeExpression = expression;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(expression),
                        $"Expected only two expressions for this operator '{this.ConditionName}', but got more than two.");
            }

            base.AddExpression(expression);
        }

        protected override SqlExpression Reduce(ConditionParameters parameters)
        {
            // Reduction needs no unknown operands, two or three operands in all, and string
            // constants for both the input and the pattern.
            if (!parameters.ContainsUnknowns && parameters.Count >= 2 && parameters.Count <= 3
                && parameters.TryGetReduced(0, out StringConstantSqlExpression leftExpr)
                && parameters.TryGetReduced(1, out StringConstantSqlExpression rightExpr))
            {
                char? escapeCharacter = null;

                // Only a string third operand supplies an escape, and its first character is used;
                // a null or empty value means no escape.
                if (parameters.TryGetReduced(2, out StringConstantSqlExpression escapeExpression))
                {
                    var escapeValue = escapeExpression.Value ?? "";
                    escapeCharacter = escapeValue.Length > 0 ? escapeValue[0] : (char?) null;
                }

                var left = leftExpr.Value;
                var right = rightExpr.Value;

                var resultCondition = InputMatchesPattern(left, right, escapeCharacter);

                // Null means the pattern could not be turned into a regex or the match timed out,
                // so the condition stays unreduced.
                if (resultCondition != null)
                    return new BooleanConstantSqlExpression { Value = resultCondition.Value };
            }

            return base.Reduce(parameters);
        }

        /** Reference for wildcard characters: https://docs.oracle.com/en/database/oracle/oracle-database/19/sqlrf/Pattern-matching-Conditions.html#GUID-5751F6F0-76F6-4D7A-8841-E73276272A28
          * Condition wildcard characters (used after LIKE):
          *     % - sequence of zero or more characters
          *     _ - any single character
          *
          * Character class wildcard characters (within []):
          *     -        - Range (inclusive)
          *     ^        - Negation
          *     Otherwise treated as literal characters
          */
        private static bool? InputMatchesPattern(string input, string pattern, char? escape)
        {
            // The tokens are produced lazily and consumed once by BuildRegexString. The pattern
            // 'a%b_' yields the tokens a, %, b, _ and the regex string ^a.*b.$.
            var tokenizedPattern = TokenizeString(pattern, escape);
            var regexStr = BuildRegexString(tokenizedPattern);

            Regex regex = null;

            try
            {
                // Matching ignores case and culture. Singleline lets '.' match newlines, and the
                // 100 ms timeout bounds matching time. An unparsable result, such as one from an
                // unclosed '[', throws ArgumentException here.
                regex = new Regex(regexStr, RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.Singleline, TimeSpan.FromMilliseconds(100));
            }
            catch (ArgumentException e)
            {
                Logging.LogWarning($"Failed to build a regex engine around input pattern, semantic analysis disregard expression. " +
                                   $"Context will be logged to TRACE. {e}");

                Logging.LogDebug(new LogMessageGenerator(() => $"Given the pattern '{pattern}', the regex string '{regexStr}' was built, "
                                                               + "but failed to be parsed by the regex engine."));
            }

            try
            {
                // When construction failed, regex is null, so the null-conditional returns null
                // without matching.
                return regex?.IsMatch(input);
            }
            catch (RegexMatchTimeoutException e)
            {
                Logging.LogWarning($"Regex match timed out, semantic analysis disregard expression. {e}");
                return null;
            }
        }

        private static IEnumerable<Token> TokenizeString(string pattern, char? escape)
        {
            // inSet tracks being between '[' and ']'. inEscape records that the previous character
            // was the escape, which makes the current one a literal.
            bool inSet = false, inEscape = false;

            foreach (var c in pattern)
            {
                var tokenType = TokenType.Unknown;

                // The escape character itself emits no token. Because this test needs inEscape to
                // be false, a doubled escape such as '!!' yields one literal '!'.
                if (!inEscape && escape != null && escape.Value.Equals(c))
                {
                    inEscape = true;
                    continue;
                }

                // Inside a set, '^' and '-' keep their regex meaning while '_' and '%' fall
                // through to literals. Outside a set, ']', '^' and '-' become literals.
                if (!inEscape && c.Equals('['))
                {
                    tokenType = TokenType.SetStart;
                    inSet = true;
                }
                else if (!inEscape && inSet && c.Equals(']'))
                {
                    tokenType = TokenType.SetEnd;
                    inSet = false;
                }
                else if (!inEscape && inSet && c.Equals('^'))
                {
                    tokenType = TokenType.Not;
                }
                else if (!inEscape && inSet && c.Equals('-'))
                {
                    tokenType = TokenType.Range;
                }
                else if (!inEscape && !inSet && c.Equals('_'))
                {
                    tokenType = TokenType.SingleCharacter;
                }
                else if (!inEscape && !inSet && c.Equals('%'))
                {
                    tokenType = TokenType.ZeroOrMoreCharacters;
                }
                else
                {
                    // This branch catches plain and escaped characters, and it clears the escape
                    // state after one character.
                    tokenType = TokenType.Literal;
                    inEscape = false;
                }

                yield return new Token(tokenType, c);
            }
        }

        private static string BuildRegexString(IEnumerable<Token> tokens)
        {
            var builder = new StringBuilder();

            // Anchors at both ends, so the whole input must match rather than just a substring.
            builder.Append("^");

            foreach (var token in tokens)
            {
                switch (token.Type)
                {
                    case TokenType.Literal:
                        // Literals are regex-escaped, so '.' in the pattern matches only a dot.
                        // With escape '!', the pattern '50!%' becomes ^50%$.
                        builder.Append(Regex.Escape(token.Value.ToString()));
                        break;
                    case TokenType.SetStart:
                        builder.Append("[");
                        break;
                    case TokenType.SetEnd:
                        builder.Append("]");
                        break;
                    case TokenType.Range:
                        builder.Append("-");
                        break;
                    case TokenType.Not:
                        builder.Append("^");
                        break;
                    // '_' becomes '.', which matches exactly one character, while '%' below
                    // becomes '.*', which matches any run including an empty one.
                    case TokenType.SingleCharacter:
                        builder.Append(".");
                        break;
                    case TokenType.ZeroOrMoreCharacters:
                        builder.Append(".*");
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            builder.Append("$");

            return builder.ToString();
        }

        public override string ConditionName { get; set; } = "LIKE";

        /// <summary>
        /// Classification of a pattern character, used by BuildRegexString to choose its regex
        /// fragment.
        /// </summary>
        private enum TokenType
        {
            Unknown, Literal, Escape, SetStart, SetEnd, Range, Not, SingleCharacter, ZeroOrMoreCharacters
        }

        /// <summary>
        /// Pairs a pattern character with its classification; ToString shows both, e.g. "%
        /// (ZeroOrMoreCharacters)".
        /// </summary>
        private struct Token
        {
            public TokenType Type { get; }

            public char Value { get; }

            public Token(TokenType type, char value)
            {
                this.Type = type;
                this.Value = value;
            }

            public override string ToString() => $@"{this.Value} ({this.Type})";
        }
    }
}
