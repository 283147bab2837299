/*
 * Gives the addition node its SQL display symbol "+".
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operator
{
    public class AdditionOperator : OperatorSqlExpression
    {
        public override string OperatorName { get; set; } = "+";
    }
}
