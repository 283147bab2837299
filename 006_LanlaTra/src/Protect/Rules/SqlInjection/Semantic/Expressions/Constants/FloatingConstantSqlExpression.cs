/*
 * Holds a decimal SQL constant whose numeric value, string form and clone all come from one
 * decimal Value.
 */
using System.Globalization;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants
{
    public class FloatingConstantSqlExpression : NumberConstantSqlExpression
    {
        public decimal Value { get; set; }

        public override decimal CoerceToDecimal()
        {
            return Value;
        }

        public override string GetStringValue()
        {
            // The invariant culture keeps "." as the decimal separator, so 1.5 prints as "1.5"
            // whatever the process culture is.
            return Value.ToString(CultureInfo.InvariantCulture);
        }

        public override ConstantSqlExpression CloneWithoutContext()
        {
            return new FloatingConstantSqlExpression { Value = Value };
        }
    }
}
