/*
 * Gives the less-than-or-equal comparison node its SQL display symbol "<=" in the tree.
 */
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions;
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operator
{
    public class LessAndEqualThenOperator : OperatorSqlExpression
    {
        public override string OperatorName { get; set; } = "<=";
    }
}
