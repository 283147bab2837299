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
        /// Parsed base 16 on every read, so "FF" gives 255. As when SQL Server converts binary to
        /// bigint, only the last 16 hex digits count. Text that is not hex throws FormatException,
        /// and a null Value gives 0.
        /// </summary>
        public long BinaryValue => Convert.ToInt64(this.Value?.Substring(Math.Max(this.Value.Length - 16, this.Value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? 2 : 0)), 16);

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
