/*
 * Abstract grouping base for binary operators, adding no behaviour of its own.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operators
{
    public abstract class BinaryOperator : OperatorSqlExpression
    { }
}
