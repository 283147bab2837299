/*
 * Declares an abstract base for binary operators that adds nothing to OperatorSqlExpression.
 */
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Operators {
    public abstract class BinaryOperator : OperatorSqlExpression {
    }
}
