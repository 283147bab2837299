/*
 * Gives the subtraction node its SQL display symbol "-".
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operator
{
    public class SubtractionOperator : OperatorSqlExpression
    {
        public override string OperatorName { get; set; } = "-";
    }
}
