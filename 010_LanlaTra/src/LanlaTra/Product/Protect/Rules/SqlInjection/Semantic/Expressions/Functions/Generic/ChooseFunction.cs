/*
 * Folds CHOOSE to a string constant when the index argument is a number constant and the argument
 * it selects reduces to a string constant. Every other call goes to the base reduction.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    using System;

    using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

    public class ChooseFunction : FunctionSqlExpression
    {
        /// <inheritdoc />
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count >= 2
                && parameters.TryGetReduced(0, out NumberConstantSqlExpression indexExpression))
            {
                // The truncated index is used directly as the argument position, so 1 picks the
                // first choice: CHOOSE(2.9, 'a', 'b') truncates to 2 and yields 'b'.
                var index = (int)Math.Truncate(indexExpression.CoerceToDecimal());

                if (index < parameters.Count
                    && parameters.TryGetReduced(index, out StringConstantSqlExpression chosenConstantString))
                {
                    return new StringConstantSqlExpression
                    {
                        Value = chosenConstantString.Value
                    };
                }
            }

            return base.Reduce(parameters);
        }

        /// <inheritdoc />
        public override string FunctionName { get; set; } = "CHOOSE";
    }
}
