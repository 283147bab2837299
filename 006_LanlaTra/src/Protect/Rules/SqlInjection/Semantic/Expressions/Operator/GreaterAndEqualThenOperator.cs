/*
 * Gives the greater-than-or-equal comparison node its SQL display symbol ">=" within the
 * expression tree.
 */
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions;
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operator
{
    public class GreaterAndEqualThenOperator : OperatorSqlExpression
    {
        public override string OperatorName { get; set; } = ">=";
    }
}
