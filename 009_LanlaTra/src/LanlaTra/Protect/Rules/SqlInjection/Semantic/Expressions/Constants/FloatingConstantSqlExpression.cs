/*
 * Holds a decimal literal with a fractional part, used as a number constant.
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
            // The invariant culture always gives a dot separator, so 1.5 prints as "1.5" and never
            // "1,5".
            return Value.ToString( CultureInfo.InvariantCulture );
        }

        public override ConstantSqlExpression CloneWithoutContext()
        {
            return new FloatingConstantSqlExpression
            {
                Value = Value
            };
        }
    }
}
