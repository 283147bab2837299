using System;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants
{
    /// <summary>
    /// Represents a constant SQL binary value of the form 0x000000000000000 
    /// </summary>
    public class BinaryConstantSqlExpression : NumberConstantSqlExpression
    {
        /// <summary>
        /// The raw hexadecimal string
        /// Must have 0x prefix ot be a valid constant
        /// </summary>
        public string Value { get; set; }
        
        /// <summary>
        /// Converted value, using <see cref="Convert"/>; as when SQL Server converts binary to
        /// bigint, only the last 16 hex digits count
        /// </summary>
        public long BinaryValue => Convert.ToInt64(this.Value?.Substring(Math.Max(this.Value.Length - 16, this.Value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? 2 : 0)), 16);

        /// <summary>
        /// The value is parsed from Value as base 16, so Value must be valid hex text or the
        /// conversion throws.
        /// </summary>
        public override decimal CoerceToDecimal()
        {
            return BinaryValue;
        }

        public override string GetStringValue()
        {
            return this.Value;
        }

        /// <summary>
        /// Only the raw hex text is copied. The converted value is recomputed from that text on
        /// each access.
        /// </summary>
        public override ConstantSqlExpression CloneWithoutContext()
        {
            return new BinaryConstantSqlExpression { Value = Value };
        }
    }
}
