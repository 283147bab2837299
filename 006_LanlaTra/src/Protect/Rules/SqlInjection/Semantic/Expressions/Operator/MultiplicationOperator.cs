/*
 * Gives the multiplication node its SQL display symbol "*".
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operator
{
    public class MultiplicationOperator : OperatorSqlExpression
    {
        public override string OperatorName { get; set; } = "*";
    }
}
