/*
 * Gives the AndOperator node its display symbol "&" in the expression tree.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operator
{
    public class AndOperator : OperatorSqlExpression
    {
        public override string OperatorName { get; set; } = "&";
    }
}
