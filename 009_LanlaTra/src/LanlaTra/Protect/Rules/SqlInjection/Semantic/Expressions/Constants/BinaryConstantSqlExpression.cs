using System;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants
{
    /// <summary>
    /// A hexadecimal literal held as text and read as a 64-bit number when coerced.
    /// </summary>
    public class BinaryConstantSqlExpression : NumberConstantSqlExpression
    {
        public string Value { get; set; }

        /// <summary>
        /// Parsed as base 16 on every read, so "FF" gives 255. Text that is not hex throws
        /// FormatException, and more than 16 hex digits throws OverflowException.
        /// </summary>
        public long BinaryValue => Convert.ToInt64( Value, 16 );

        public override decimal CoerceToDecimal()
        {
            return this.BinaryValue;
        }

        public override string GetStringValue()
        {
            return this.Value;
        }

        public override ConstantSqlExpression CloneWithoutContext()
        {
            return new BinaryConstantSqlExpression
            {
                Value = this.Value
            };
        }
    }
}
