/*
 * Supplies the strict greater-than test for the comparison fold over decimals, booleans and
 * strings.
 */
using System;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operators.Comparison
{
    public class GreaterThanOperator : ComparisonOperator
    {
        public override string OperatorName { get; set; } = ">";

        protected override bool Compare(decimal left, decimal right)
        {
            return left > right;
        }

        /// <summary>
        /// Booleans map to 1 and 0, so only true &gt; false holds and every other pair is false.
        /// </summary>
        protected override bool Compare(bool left, bool right)
        {
            return Convert.ToInt32(left) > Convert.ToInt32(right);
        }

        /// <summary>
        /// Ordinal and case-insensitive, so 'b' &gt; 'A' is true.
        /// </summary>
        protected override bool Compare(string left, string right)
        {
            return string.Compare(left, right, StringComparison.OrdinalIgnoreCase) > 0;
        }
    }
}
