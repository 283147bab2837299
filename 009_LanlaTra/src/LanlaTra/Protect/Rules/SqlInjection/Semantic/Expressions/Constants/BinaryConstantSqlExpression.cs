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
        /// Parsed as base 16 on every read, so "FF" gives 255. As when SQL Server converts binary
        /// to bigint, only the last 16 hex digits count. Text that is not hex throws
        /// FormatException.
        /// </summary>
        public long BinaryValue => Convert.ToInt64( Value?.Substring( Math.Max( Value.Length - 16, Value.StartsWith( "0x", StringComparison.OrdinalIgnoreCase ) ? 2 : 0 ) ), 16 );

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
