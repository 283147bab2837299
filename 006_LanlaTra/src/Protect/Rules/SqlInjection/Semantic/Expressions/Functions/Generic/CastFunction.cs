/*
 * Reduces CAST(value AS type) when the value reduces to a constant and the type to a data-type
 * constant, passing both to the shared conversion with style 0; anything else falls back to the
 * base reduction.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    public class CastFunction : BaseConvertFunction
    {
        public override string FunctionName { get; set; } = "CAST";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // Parameter 0 holds the value and parameter 1 the type, the reverse of CONVERT's
            // order.
            if(parameters.TryGetReduced(0, out ConstantSqlExpression inputExpression) && parameters.TryGetReduced(1, out DataTypeConstantSqlExpression dataTypeExpression))
            {
                if(TryReduce(dataTypeExpression, inputExpression, out SqlExpression reduced))
                {
                    return reduced;
                }
            }
            return base.Reduce(parameters);
        }
    }
}
