/*
 * Folds SUBSTRING of a constant string, with number constants for position and length, into the
 * selected piece when that range lies wholly inside the string. Every other call goes to the base
 * reduction.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    using System;

    using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions;
    using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

    public class SubstringFunction : FunctionSqlExpression
    {
        /// <inheritdoc />
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 3
                && parameters.TryGetReduced(0, out StringConstantSqlExpression inputStringConstantExpression)
                && parameters.TryGetReduced(1, out NumberConstantSqlExpression inputPositionExpression)
                && parameters.TryGetReduced(2, out NumberConstantSqlExpression inputLengthExpression))
            {
                var inputString = inputStringConstantExpression.Value;
                var positionValue = Math.Truncate(inputPositionExpression.CoerceToDecimal());
                var lengthValue = Math.Truncate(inputLengthExpression.CoerceToDecimal());
                // Position and length are truncated first. A position below 1, a negative length,
                // or either value above int.MaxValue is not folded, which keeps the int casts
                // below in range.
                if (positionValue < 1 || positionValue > int.MaxValue || lengthValue < 0 || lengthValue > int.MaxValue)
                {
                    return base.Reduce(parameters);
                }

                // Position 1 maps to index 0.
                var inputPosition = (int)positionValue - 1;
                var inputLength = (int)lengthValue;

                // SUBSTRING('abcdef', 2, 3) gives index 1, length 3 and 'bcd', while
                // SUBSTRING('abc', 2, 5) needs 6 characters and goes to the base. A sum that wraps
                // past int.MaxValue turns negative and fails the first check.
                if (inputLength + inputPosition >= 0
                    && inputLength >= 0
                    && inputPosition >= 0
                    && inputPosition < inputString.Length
                    && inputLength + inputPosition <= inputString.Length)
                {
                    var substringValue = inputString.Substring(inputPosition, inputLength);

                    return new StringConstantSqlExpression
                    {
                        Value = substringValue
                    };
                }
            }

            return base.Reduce(parameters);
        }

        /// <inheritdoc />
        public override string FunctionName { get; set; } = "SUBSTRING";
    }
}
