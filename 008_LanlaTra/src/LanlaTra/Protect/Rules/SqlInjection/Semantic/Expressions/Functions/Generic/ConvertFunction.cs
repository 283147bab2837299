/*
 * Folds CONVERT(type, value[, style]) into a converted constant through BaseConvertFunction, and
 * passes the optional style on to the conversions that depend on it.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    using System;
    using Constants;
    /// <summary>
    /// CONVERT SQL functions.
    /// </summary>
    public class ConvertFunction : BaseConvertFunction
    {
        /// <inheritdoc />
        public override string FunctionName { get; set; } = "CONVERT";

        /// <inheritdoc />
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.TryGetReduced(0, out DataTypeConstantSqlExpression castType) == true
                && parameters.TryGetReduced(1, out ConstantSqlExpression inputExpression) == true)
            {
                int style = 0;
                // A style argument that is missing or does not reduce to a number leaves style at
                // 0. A fractional style is truncated, so 1.9 becomes 1.
                if (parameters.TryGetReduced(2, out NumberConstantSqlExpression styleExpression))
                {
                    style = (int) Math.Truncate(styleExpression.CoerceToDecimal());
                }

                if (TryReduce(castType, inputExpression, style, out var result) == true)
                {
                    return result;
                }
                else
                {
                    // Input that cannot be converted gives an unknown expression that keeps the
                    // input's context.
                    return new UnknownSqlExpression() {Context = inputExpression.Context};
                }
            }

            // When the type or the input does not reduce, the result is an unknown expression with
            // no context rather than the base reduction.
            return new UnknownSqlExpression();
        }
    }
}
