/*
 * Abstract grouping base for arithmetic operators, adding no behaviour.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operators
{
    public abstract class ArithmeticOperator : OperatorSqlExpression
    {
    }
}
