/*
 * Abstract base for two-operand operators; it declares nothing beyond OperatorSqlExpression.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operators
{
    public abstract class BinaryOperator : OperatorSqlExpression
    {
    }
}
