/*
 * Holds a money literal as a decimal amount, which coercion returns unchanged, plus its currency
 * symbol as a separate string. The string form is the amount alone in the invariant culture, so
 * the symbol does not appear in it, while cloning keeps both.
 */
using System.Globalization;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants
{
    public class MoneyConstantSqlExpression : NumberConstantSqlExpression
    {
        public string Symbol { get; set; }

        public decimal Value { get; set; }

        public override decimal CoerceToDecimal()
        {
            return Value;
        }

        public override string GetStringValue()
        {
            return Value.ToString(CultureInfo.InvariantCulture);
        }

        public override ConstantSqlExpression CloneWithoutContext()
        {
            return new MoneyConstantSqlExpression {Value = Value, Symbol = Symbol};
        }
    }
}
