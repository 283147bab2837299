/*
 * Folds SUBSTRING(source, start, length) into a string constant when the three arguments reduce to
 * a string and two numeric constants. Both numbers are truncated and start is 1-based. A range
 * that reaches past the end of the source is not clamped; it falls back to the base reduction.
 */
using System;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
	/// <summary>
	/// Represents the "SUBSTRING" function.
	/// </summary>
    public class SubstringFunction : FunctionSqlExpression
    {
        #region SqlExpression Members

        /// <inheritdoc />
        public override string FunctionName { get; set; } = "SUBSTRING";

        /// <inheritdoc />
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count != 3)
            {
                return base.Reduce(parameters);
            }

            if (!parameters.TryGetReduced<StringConstantSqlExpression>(0, out var source))
            {
                return base.Reduce(parameters);
            }

            if (!parameters.TryGetReduced<NumberConstantSqlExpression>(1, out var start))
            {
                return base.Reduce(parameters);
            }

            if (!parameters.TryGetReduced<NumberConstantSqlExpression>(2, out var length))
            {
                return base.Reduce(parameters);
            }

            var str = source.Value;
            var startValue = Math.Truncate(start.CoerceToDecimal());
            var lengthValue = Math.Truncate(length.CoerceToDecimal());
            // Start must be at least 1 and length must be non-negative, and both must fit in an
            // int so that the casts below cannot overflow.
            if (startValue < 1 || startValue > int.MaxValue || lengthValue < 0 || lengthValue > int.MaxValue)
            {
                return base.Reduce(parameters);
            }

            var startIndex = (int) startValue - 1;
            var takeCount = (int) lengthValue;
            if (startIndex < 0)
            {
                return base.Reduce(parameters);
            }

            // A start beyond the last character does not fold, so SUBSTRING('abc', 4, 1) stays
            // unreduced.
            if (startIndex >= str.Length)
            {
                return base.Reduce(parameters);
            }

            if (takeCount < 0)
            {
                return base.Reduce(parameters);
            }

            // For SUBSTRING('hello', 2, 3), startIndex is 1 and takeCount is 3. Since 1 + 3 = 4
            // fits within length 5, the result is 'ell'. A length of 0 yields an empty string.
            if (takeCount + startIndex > str.Length)
            {
                return base.Reduce(parameters);
            }

            var substring = str.Substring(startIndex, takeCount);
            return new StringConstantSqlExpression {Value = substring};
        }

        #endregion
    }
}
