/*
 * Reduces COALESCE by scanning the arguments left to right and returning the first one that
 * reduced to a non-NULL constant; an empty argument list falls back to the base reduction.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    public class CoalesceFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "COALESCE";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if( parameters.Count > 0)
            { 
                for(int index  = 0; index < parameters.Count; index++)
                {
                    // A non-constant argument ahead of any non-NULL constant stops the scan,
                    // because its runtime value could be the result.
                    if (!parameters.TryGetReduced(index, out ConstantSqlExpression inputExpression))
                    {
                        return base.Reduce(parameters);
                    }
                    if (!(inputExpression is NullConstantSqlExpression))
                    {
                        return inputExpression;
                    }
                }
                // Every argument was a NULL literal, so the call folds to NULL.
                return new NullConstantSqlExpression();
            }
            return base.Reduce(parameters);
        }
    }
}
