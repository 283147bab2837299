/*
 * Gives the equality comparison node its SQL display symbol "=".
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operator
{
    public class EqualOperator : OperatorSqlExpression
    {
        public override string OperatorName { get; set; } = "=";
    }
}
