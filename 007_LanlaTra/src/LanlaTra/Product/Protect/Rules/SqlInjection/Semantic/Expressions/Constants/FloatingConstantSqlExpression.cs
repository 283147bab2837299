/*
 * Holds a floating-point SQL literal as a decimal, which coercion returns unchanged. The string
 * form uses the invariant culture, so 1.5 prints as "1.5" with a dot whatever the current culture,
 * and cloning copies Value but not Context.
 */
using System.Globalization;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants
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
            return Value.ToString(CultureInfo.InvariantCulture);
        }

        public override ConstantSqlExpression CloneWithoutContext()
        {
            return new FloatingConstantSqlExpression {Value = Value};
        }
    }
}
