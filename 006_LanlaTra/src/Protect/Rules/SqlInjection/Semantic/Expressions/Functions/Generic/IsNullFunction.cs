/*
 * Folds ISNULL(check, replacement) once the first argument reduces to a constant: a non-null
 * constant comes back as a copy, and a NULL constant is replaced by a copy of a constant second
 * argument. Calls with no arguments or more than two, or with a non-constant first argument, go to
 * the base reduction.
 */
using System;
using System.Linq;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    public class IsNullFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "ISNULL";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count >= 1 && 
                parameters.Count <= 2 && 
                parameters.TryGetReduced(0, out ConstantSqlExpression evaluationParameter))
            {
                if (evaluationParameter is NullConstantSqlExpression)
                {
                    // When the first argument is NULL and the replacement is not a constant, the
                    // call is left to the base reduction.
                    if (parameters.TryGetReduced(1, out ConstantSqlExpression replacementParameter))
                    {
                        return replacementParameter.CloneWithoutContext();
                    }

                    return base.Reduce(parameters);
                }

                // The second argument is never examined here, so ISNULL(5, x) gives 5 whatever x
                // is.
                return evaluationParameter.CloneWithoutContext();
            }

            return base.Reduce(parameters);
        }
    }
}
