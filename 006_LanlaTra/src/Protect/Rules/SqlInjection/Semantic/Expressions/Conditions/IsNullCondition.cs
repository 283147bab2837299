/*
 * Folds a one-operand ISNULL test into a constant: a reduced null constant gives true and is
 * checked first, and any other reduced constant gives false. Non-constant operands, or any other
 * operand count, go to the base reduction.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions
{
    public class IsNullCondition : ConditionSqlExpression
    {
        protected override SqlExpression Reduce(ConditionParameters parameters)
        {
            if (parameters.Count == 1)
            {
                if (parameters.TryGetReduced(0, out NullConstantSqlExpression _))
                    return new BooleanConstantSqlExpression { Value = true };

                if (parameters.TryGetReduced(0, out ConstantSqlExpression _))
                    return new BooleanConstantSqlExpression { Value = false };
            }

            return base.Reduce(parameters);
        }

        public override string ConditionName { get; set; } = "ISNULL";
    }
}
