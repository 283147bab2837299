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
        /// Converted value, using <see cref="Convert"/> 
        /// </summary>
        public long BinaryValue => Convert.ToInt64(this.Value, 16);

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
