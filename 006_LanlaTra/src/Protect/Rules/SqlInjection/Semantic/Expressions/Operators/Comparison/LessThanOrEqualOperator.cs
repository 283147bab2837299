/*
 * Decides '<=' for decimals, booleans and strings, with false ranking below true and strings
 * compared by ordinal value while ignoring case.
 */
using System;
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operators.Comparison
{
    public class LessThanOrEqualOperator : ComparisonOperator
    {
        public override string OperatorName { get; set; } = "<=";

        protected override bool Compare(decimal left, decimal right)
        {
            return left <= right;
        }

        protected override bool Compare(bool left, bool right)
        {
            return left.CompareTo(right) <= 0;
        }

        protected override bool Compare(string left, string right)
        {
            // Case is ignored, so 'ABC' <= 'abc' holds, while 'b' <= 'A' does not.
            return String.Compare(left, right, StringComparison.OrdinalIgnoreCase) <= 0;
        }
    }
}
