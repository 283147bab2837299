/*
 * Supplies the greater-than-or-equal test for the comparison fold over decimals, booleans and
 * strings.
 */
using System;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operators.Comparison
{
    public class GreaterThanOrEqualOperator : ComparisonOperator
    {
        public override string OperatorName { get; set; } = ">=";

        protected override bool Compare(decimal left, decimal right)
        {
            return left >= right;
        }

        /// <summary>
        /// Booleans map to 1 and 0, so only false &gt;= true is false.
        /// </summary>
        protected override bool Compare(bool left, bool right)
        {
            return Convert.ToInt32(left) >= Convert.ToInt32(right);
        }

        /// <summary>
        /// Ordinal and case-insensitive, so 'abc' &gt;= 'ABC' holds because the two compare equal.
        /// </summary>
        protected override bool Compare(string left, string right)
        {
            return string.Compare(left, right, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
