/*
 * Decides '<' for decimals, booleans and strings. False sorts before true, and strings compare by
 * ordinal value while ignoring case, so 'a' < 'B' holds.
 */
using System;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operators.Comparison
{
    public class LessThanOperator : ComparisonOperator
    {
        public override string OperatorName { get; set; } = "<";

        protected override bool Compare(decimal left, decimal right)
        {
            return left < right;
        }

        protected override bool Compare(bool left, bool right)
        {
            return left.CompareTo(right) < 0;
        }

        protected override bool Compare(string left, string right)
        {
            // Because case is ignored, 'abc' and 'ABC' are equal, so neither is less than the
            // other.
            return String.Compare(left, right, StringComparison.OrdinalIgnoreCase) < 0;
        }
    }
}
