/*
 * Base for numeric constants; each subtype supplies its value as a decimal through
 * CoerceToDecimal.
 */
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions;
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants
{
    public abstract class NumberConstantSqlExpression : ConstantSqlExpression
    {
        public abstract decimal CoerceToDecimal();
    }
}
