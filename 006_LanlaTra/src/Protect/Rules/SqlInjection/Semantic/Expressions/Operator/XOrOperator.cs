/*
 * Gives the XOrOperator node its display symbol "^" in the expression tree.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operator
{
    public class XOrOperator : OperatorSqlExpression
    {
        public override string OperatorName { get; set; } = "^";
    }
}
