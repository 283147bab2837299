/*
 * Holds an integer literal as a long, which coercion widens to decimal without loss. Unlike the
 * floating and money constants, GetStringValue formats without an explicit culture, so the current
 * culture supplies the negative sign.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants
{
    public class IntegerConstantSqlExpression : NumberConstantSqlExpression
    {
        public long Value { get; set; }

        public override decimal CoerceToDecimal()
        {
            return Value;
        }

        public override string GetStringValue()
        {
            return Value.ToString();
        }

        public override ConstantSqlExpression CloneWithoutContext()
        {
            return new IntegerConstantSqlExpression {Value = Value};
        }
    }
}
