/*
 * Base for number constants that BetweenCondition compares as decimals.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants
{
    public abstract class NumberConstantSqlExpression : ConstantSqlExpression
    {
        public abstract decimal CoerceToDecimal();
    }
}
