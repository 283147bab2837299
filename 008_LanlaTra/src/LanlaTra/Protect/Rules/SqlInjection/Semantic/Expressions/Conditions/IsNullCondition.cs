/*
 * Reduces a one-operand ISNULL test to a boolean constant: true for a NULL constant, false for any
 * other constant, and the base reduction otherwise.
 */
using System.Xml.Serialization;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions
{
    public class IsNullCondition : ConditionSqlExpression
    {
        public override string ConditionName { get; set; } = "ISNULL";

        protected override SqlExpression Reduce(ConditionParameters parameters)
        {
            if (parameters.Count == 1)
            {
                // The NULL test runs first, so only constants that fail it reach the branch that
                // answers false.
                if (parameters.TryGetReduced<NullConstantSqlExpression>(0, out NullConstantSqlExpression nullExpr))
                    return new BooleanConstantSqlExpression() { Value = true };
                else if (parameters.TryGetReduced<ConstantSqlExpression>(0, out ConstantSqlExpression constExpr))
                    return new BooleanConstantSqlExpression() { Value = false };
            }

            return base.Reduce(parameters);
        }
    }
}
