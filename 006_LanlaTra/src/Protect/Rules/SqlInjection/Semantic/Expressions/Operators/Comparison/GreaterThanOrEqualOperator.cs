/*
 * Greater-than-or-equal comparison over numbers, booleans and strings for the comparison base
 * class.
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

        protected override bool Compare(bool left, bool right)
        {
            return Convert.ToInt32(left) >= Convert.ToInt32(right);
        }

        protected override bool Compare(string left, string right)
        {
            // Ordinal comparison that ignores case, so 'abc' >= 'ABC' is true because the two
            // compare as equal.
            return string.Compare(left, right, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
