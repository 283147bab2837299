/*
 * Abstract grouping base for arithmetic operators; it adds nothing to OperatorSqlExpression.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operators
{
    public abstract class ArithmeticOperator : OperatorSqlExpression
    {
    }
}
