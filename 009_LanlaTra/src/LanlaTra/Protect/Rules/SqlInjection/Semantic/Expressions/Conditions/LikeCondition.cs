/*
 * Evaluates an SQL `LIKE` between two string constants by turning the pattern into a .NET regular
 * expression. Children are taken in order as input, pattern and optional escape string. Reduce
 * acts only when no parameter is unknown and the first two reduce to strings. PatternToChars then
 * classifies each pattern character, CharsToRegex builds an anchored regex from those tokens, and
 * LikeRegex runs it. If the regex cannot be built or run, the condition goes to the base reduction
 * instead of becoming a literal.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions
{
    using System.Text;
    using System.Collections.Generic;
    using System;
    using System.Text.RegularExpressions;
    using Constants;
    using Common.Logs;

    /// <inheritdoc cref="ConditionSqlExpression" />
    public class LikeCondition : ConditionSqlExpression
    {
        public override string ConditionName { get; set; } = "LIKE";

        public SqlExpression Left { get; set; }

        public SqlExpression Right { get; set; }

        public SqlExpression EscapeExpression { get; set; }

        public override void AddExpression(SqlExpression expression)
        {
            // The count of children already added picks the slot: input, then pattern, then
            // escape. A fourth child throws.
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
                    throw new ArgumentOutOfRangeException(
                        nameof(expression),
                        $"Expected only two expressions for this operator '{ConditionName}', but got more than two.");
            }

            base.AddExpression(expression);
        }

        /// <inheritdoc />
        protected override SqlExpression Reduce(ConditionParameters parameters)
        {
            if (!parameters.ContainsUnknowns)
            {
                if (parameters.Count is 2 or 3)
                {
                    if (parameters.TryGetReduced(0, out StringConstantSqlExpression left)
                        && parameters.TryGetReduced(1, out StringConstantSqlExpression right))
                    {
                        char? escape = null;
                        // Only the first character of the escape string is used, so ESCAPE '!#'
                        // escapes with '!'. An empty or null string means no escape character.
                        if (parameters.TryGetReduced(2, out StringConstantSqlExpression escapeString))
                        {
                            var escapeStringValue = escapeString.Value ?? "";
                            escape = escapeStringValue.Length > 0 ? escapeStringValue[0] : (char?)null;
                        }

                        // Null means the pattern could not be turned into a regex or the match
                        // timed out, so the condition stays unknown.
                        var result = LikeRegex(left.Value, right.Value, escape);
                        if (result.HasValue)
                        {
                            return new BooleanConstantSqlExpression
                            {
                                Value = result.Value,
                            };
                        }
                    }
                }
            }

            return base.Reduce(parameters);
        }

        /// <summary>
        /// Converts the LIKE pattern to an anchored regex and matches the whole input, ignoring
        /// case and culture. Returns null when the regex cannot be built or the match times out.
        /// </summary>
        private static bool? LikeRegex(string input, string pattern, char? escape)
        {
            var chars = PatternToChars(pattern, escape);
            var re = CharsToRegex(chars);

            Regex regex = null;
            try
            {
                // IgnoreCase and CultureInvariant make the match ignore case without culture
                // rules. Singleline lets '.' and '.*' also match newlines. The 100 ms timeout
                // makes a costly pattern give up instead of blocking.
                regex = new Regex(re, RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.Singleline, TimeSpan.FromMilliseconds(100));
            }
            catch (ArgumentException exception)
            {
                Logging.LogWarning(
                    $"Failed to build a regex engine around input pattern, semantic analysis disregard expression. "
                        + $"Context will be logged to TRACE. {exception}");
                // Example: the pattern '[abc' never closes its brace, so the built string '^[abc$'
                // fails to parse and control ends up here.
                Logging.LogDebug(() => $"Given the pattern '{pattern}', the regex string '{re}' was built, but failed to be parsed by the regex engine.");
            }

            if (regex == null)
            {
                return null;
            }

            try
            {
                // Because the string is anchored with ^ and $, IsMatch succeeds only when the
                // pattern covers the whole input, as LIKE requires.
                return regex.IsMatch(input);
            }
            catch (RegexMatchTimeoutException exception)
            {
                Logging.LogWarning($"Regex match timed out, semantic analysis disregard expression. {exception}");
                return null;
            }
        }

        /// <summary>
        /// Turns the tokens into regex text wrapped in ^ and $. Literal characters go through
        /// Regex.Escape, while brace, hyphen and caret tokens pass through raw to form a character
        /// class. For 'a_%' the output is '^a..*$'.
        /// </summary>
        private static string CharsToRegex(IEnumerable<ValueTuple> chars)
        {
            var re = new StringBuilder();
            re.Append("^");
            foreach (var valueTuple in chars)
            {
                switch (valueTuple.Type)
                {
                    case ValueType.Common:
                        re.Append(Regex.Escape(valueTuple.Value.ToString()));
                        break;
                    case ValueType.OpenBrace:
                        re.Append("[");
                        break;
                    case ValueType.CloseBrace:
                        re.Append("]");
                        break;
                    case ValueType.Hyphen:
                        re.Append("-");
                        break;
                    case ValueType.Caret:
                        re.Append("^");
                        break;
                    case ValueType.Single:
                        re.Append(".");
                        break;
                    case ValueType.Any:
                        re.Append(".*");
                        break;
                    // PatternToChars drops Escape tokens and never produces None, so only an
                    // unexpected token type reaches this.
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            re.Append("$");
            return re.ToString();
        }

        /// <summary>
        /// Token kinds for pattern characters. Escape marks the escape character itself, and the
        /// tokenizer never assigns None.
        /// </summary>
        private enum ValueType
        {
            None,
            Common,
            Escape,
            OpenBrace,
            CloseBrace,
            Hyphen,
            Caret,
            Single,
            Any,
        }

        /// <summary>
        /// Pairs a pattern character with its token kind; ToString shows both.
        /// </summary>
        private readonly struct ValueTuple
        {
            public ValueType Type { get; }

            public char Value { get; }

            public ValueTuple(ValueType type, char value)
            {
                Type = type;
                Value = value;
            }

            public override string ToString()
            {
                return $"{Value} ({Type})";
            }
        }

        /// <summary>
        /// Walks the pattern once, tracking whether the previous character was the escape and
        /// whether a '[' is still open. '_' and '%' are wildcards only outside braces, and ']', '^'
        /// and '-' are special only inside them. An escaped character is always literal. Example
        /// with escape '\': 'a\%[^0-9]' yields a, a literal %, then [, ^, 0, -, 9, ].
        /// </summary>
        private static IEnumerable<ValueTuple> PatternToChars(string pattern, char? escape)
        {
            var isEscaped = false;
            var inBrace = false;
            foreach (var c in pattern)
            {
                ValueType type;

                // The escape character is only recognized when not already escaped, so with escape
                // '!' the pattern '!!' gives one literal '!'.
                if (!isEscaped
                    && escape.HasValue
                    && escape.Value.Equals(c))
                {
                    type = ValueType.Escape;
                    isEscaped = true;
                }
                else if (!isEscaped
                    && c.Equals('['))
                {
                    type = ValueType.OpenBrace;
                    inBrace = true;
                }
                else if (!isEscaped
                    && inBrace
                    && c.Equals(']'))
                {
                    type = ValueType.CloseBrace;
                    inBrace = false;
                }
                else if (!isEscaped
                    && inBrace
                    && c.Equals('^'))
                {
                    type = ValueType.Caret;
                }
                else if (!isEscaped
                    && inBrace
                    && c.Equals('-'))
                {
                    type = ValueType.Hyphen;
                }
                else if (!isEscaped
                    && !inBrace
                    && c.Equals('_'))
                {
                    type = ValueType.Single;
                }
                else if (!isEscaped
                    && !inBrace
                    && c.Equals('%'))
                {
                    type = ValueType.Any;
                }
                else
                {
                    // Everything else is literal, including the character after an escape.
                    // Clearing isEscaped here ends the escape after exactly one character.
                    type = ValueType.Common;
                    isEscaped = false;
                }

                // The escape character produces no token, so it never reaches the regex.
                if (type is ValueType.Escape)
                {
                    continue;
                }

                yield return new ValueTuple(type, c);
            }
        }
    }
}
