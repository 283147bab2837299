/*
 * Declares an abstract arithmetic operator node that keeps OperatorSqlExpression's two-operand
 * storage and reduction unchanged.
 */
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Operators {
    public abstract class ArithmeticOperator : OperatorSqlExpression {
    }
}
