/*
 * Reduces CHOOSE(index, ...) when the index is a numeric constant and the selected argument is a
 * string constant, and returns a new copy of that string.
 */
using System;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    public class ChooseFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "CHOOSE";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if( parameters.Count >= 2 && parameters.TryGetReduced(0, out NumberConstantSqlExpression numberConstant))
            {
                // The index is truncated. Because parameter 0 is the index itself, the value maps
                // straight to a parameter position: CHOOSE(2, 'a', 'b') picks parameter 2, which
                // is 'b'.
                int chosen = (int) Math.Truncate(numberConstant.CoerceToDecimal());
                if( parameters.Count > chosen && parameters.TryGetReduced(chosen, out StringConstantSqlExpression stringConstant))
                {
                    return new StringConstantSqlExpression()
                    {
                        Value = stringConstant.Value
                    };
                }
            }
            return base.Reduce(parameters);
        }
    }
}
