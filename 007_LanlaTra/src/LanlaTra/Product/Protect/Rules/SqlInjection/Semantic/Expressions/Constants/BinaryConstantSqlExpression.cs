using System;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants
{
    /// <summary>
    /// A hex literal kept as its text, with the numeric value parsed on demand.
    /// </summary>
    public class BinaryConstantSqlExpression : NumberConstantSqlExpression
    {
        public string Value { get; set; }

        /// <summary>
        /// Parsed base 16 on every read, so "FF" gives 255. Text that is not hex throws
        /// FormatException, more than 16 hex digits throws OverflowException, and a null Value
        /// gives 0.
        /// </summary>
        public long BinaryValue => Convert.ToInt64(this.Value, 16);

        public override decimal CoerceToDecimal()
        {
            return BinaryValue;
        }

        public override string GetStringValue()
        {
            return this.Value;
        }

        public override ConstantSqlExpression CloneWithoutContext()
        {
            return new BinaryConstantSqlExpression {Value = Value};
        }
    }
}
