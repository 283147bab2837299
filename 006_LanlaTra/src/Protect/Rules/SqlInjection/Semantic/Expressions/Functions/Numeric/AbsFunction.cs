/*
 * Folds ABS over a single numeric constant into a floating constant that holds the absolute
 * decimal value, so ABS(-3) becomes 3. Any other argument shape falls back to the base reduction.
 */
using System;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Numeric
{
    public class AbsFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "ABS";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 1 && parameters.TryGetReduced(0, out NumberConstantSqlExpression integer))
            {
                return new FloatingConstantSqlExpression()
                {
                    Value = Math.Abs(integer.CoerceToDecimal()),
                };
            }
            return base.Reduce(parameters);
        }
    }
}
