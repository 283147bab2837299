/*
 * Gives the modulus node its SQL display symbol "%".
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operator
{
    public class ModulusOperator : OperatorSqlExpression
    {
        public override string OperatorName { get; set; } = "%";
    }
}
