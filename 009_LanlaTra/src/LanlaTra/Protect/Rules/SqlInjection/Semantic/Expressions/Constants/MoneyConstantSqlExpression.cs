/*
 * Holds a money literal: its amount and its currency symbol.
 */
using System.Globalization;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants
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
            // The symbol is left out: an amount of 5.25 with symbol "$" gives "5.25", in
            // invariant-culture form.
            return Value.ToString( CultureInfo.InvariantCulture );
        }

        public override ConstantSqlExpression CloneWithoutContext()
        {
            // Unlike the string form, the clone keeps Symbol.
            return new MoneyConstantSqlExpression
            {
                Value = Value,
                Symbol = Symbol
            };
        }
    }
}
