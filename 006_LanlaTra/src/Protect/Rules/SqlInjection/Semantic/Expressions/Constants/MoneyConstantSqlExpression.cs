/*
 * Holds a SQL money constant: the amount as a decimal, plus the currency symbol kept beside it.
 */
using System.Globalization;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants
{
    public class MoneyConstantSqlExpression : NumberConstantSqlExpression
    {
        /// <summary>
        /// The symbol is copied by clones but takes no part in the numeric value or the string
        /// form.
        /// </summary>
        public string Symbol { get; set; }
        
        public decimal Value { get; set; }

        public override decimal CoerceToDecimal()
        {
            return Value;
        }

        public override string GetStringValue()
        {
            // Only the amount is printed, in invariant culture, so the symbol is dropped from the
            // string form.
            return Value.ToString(CultureInfo.InvariantCulture);
        }

        public override ConstantSqlExpression CloneWithoutContext()
        {
            return new MoneyConstantSqlExpression
            {
                Value = Value,
                Symbol = Symbol
            };
        }
    }
}
