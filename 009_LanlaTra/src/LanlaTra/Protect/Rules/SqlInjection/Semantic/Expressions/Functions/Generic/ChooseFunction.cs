/*
 * Folds CHOOSE into the selected choice when the index argument and the chosen argument both
 * reduce to constants. Only string choices fold; every other case goes to the base reduction.
 */
using System;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
	/// <summary>
	/// Represents the "CHOOSE" function.
	/// </summary>
	public class ChooseFunction : FunctionSqlExpression
    {
        #region SqlExpression Members

        /// <inheritdoc />
        public override string FunctionName { get; set; } = "CHOOSE";

        /// <inheritdoc />
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count < 2)
            {
                return base.Reduce(parameters);
            }

            if (!parameters.TryGetReduced<NumberConstantSqlExpression>(0, out var indexExpression))
            {
                return base.Reduce(parameters);
            }

            // The truncated index is used directly as a parameter position. This works because
            // slot 0 holds the index itself, so CHOOSE(2.9, 'a', 'b') gives index 2 and returns
            // 'b'. An index equal to or above the argument count does not fold.
            var index = (int) Math.Truncate(indexExpression.CoerceToDecimal());
            if (parameters.Count <= index)
            {
                return base.Reduce(parameters);
            }

            if (!parameters.TryGetReduced<StringConstantSqlExpression>(index, out var valueExpression))
            {
                return base.Reduce(parameters);
            }

            return new StringConstantSqlExpression {Value = valueExpression.Value};
        }

        #endregion
    }
}
