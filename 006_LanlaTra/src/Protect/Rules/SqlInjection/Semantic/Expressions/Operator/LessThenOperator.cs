/*
 * Gives the less-than comparison node its SQL display symbol "<" in the expression tree.
 */
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions;
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operator
{
    public class LessThenOperator : OperatorSqlExpression
    {
        public override string OperatorName { get; set; } = "<";
    }
}
