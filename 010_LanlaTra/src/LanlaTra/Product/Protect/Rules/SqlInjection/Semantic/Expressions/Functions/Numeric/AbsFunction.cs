/*
 * Folds ABS of a single number constant into its absolute value. Other calls use the base
 * reduction.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Numeric
{
    using System;

    using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions;
    using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

    public class AbsFunction : FunctionSqlExpression
    {
        /// <inheritdoc />
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 1 &&
                parameters.TryGetReduced(0, out NumberConstantSqlExpression valueNumberConstantExpression))
            {
                var value = valueNumberConstantExpression.CoerceToDecimal();

                // The result is always a floating constant, even for integer input: ABS(-3) gives
                // the decimal 3, not an integer constant.
                return new FloatingConstantSqlExpression
                {
                    Value = Math.Abs(value)
                };
            }

            return base.Reduce(parameters);
        }

        /// <inheritdoc />
        public override string FunctionName { get; set; } = "ABS";
    }
}
