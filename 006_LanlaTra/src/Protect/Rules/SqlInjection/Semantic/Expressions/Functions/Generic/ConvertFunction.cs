/*
 * Reduces CONVERT(type, value [, style]) when the type and the value reduce to constants, passing
 * an optional numeric style to the shared conversion; otherwise it falls back to the base
 * reduction.
 */
using System;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    public class ConvertFunction : BaseConvertFunction
    {
        public override string FunctionName { get; set; } = "CONVERT";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.TryGetReduced(0, out DataTypeConstantSqlExpression dataTypeExpression) && parameters.TryGetReduced(1, out ConstantSqlExpression inputExpression))
            {
                int style = 0;
                // A missing or non-numeric third argument keeps style 0. A numeric one is
                // truncated, so 1.7 becomes style 1.
                if(parameters.TryGetReduced( 2, out NumberConstantSqlExpression numberExpression))
                {
                    style = (int)Math.Truncate(numberExpression.CoerceToDecimal());
                }
                if (TryReduce(dataTypeExpression, inputExpression, style, out SqlExpression reduced))
                {
                    return reduced;
                }
            }
            return base.Reduce(parameters);
        }
    }
}
