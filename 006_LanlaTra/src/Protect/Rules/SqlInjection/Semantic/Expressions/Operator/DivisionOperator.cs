/*
 * Gives the division node its SQL display symbol "/".
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operator
{
    public class DivisionOperator : OperatorSqlExpression
    {
        public override string OperatorName { get; set; } = "/";
    }
}
