/*
 * Folds ABS of a single numeric constant into its absolute value. Any other argument count, and
 * any argument that is not a numeric constant, falls back to the base reduction.
 */
using System;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Numeric
{
	/// <summary>
	/// Represents the "ABS" function.
	/// </summary>
	public class AbsFunction : FunctionSqlExpression
    {
        #region SqlExpression Members

        /// <inheritdoc />
        public override string FunctionName { get; set; } = "ABS";

        /// <inheritdoc />
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count != 1)
            {
                return base.Reduce(parameters);
            }

            if (parameters.TryGetReduced<NumberConstantSqlExpression>(0, out var numberExpression))
            {
                var signed = numberExpression.CoerceToDecimal();
                // The result is a floating constant whatever numeric kind the input had, so
                // ABS(-3) yields a floating constant 3.
                return new FloatingConstantSqlExpression {Value = Math.Abs(signed)};
            }

            return base.Reduce(parameters);
        }

        #endregion
    }
}
