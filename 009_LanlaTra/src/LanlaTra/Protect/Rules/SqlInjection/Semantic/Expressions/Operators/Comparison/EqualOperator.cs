/*
 * Supplies equality tests for the comparison fold. Numbers and booleans compare by value, and
 * strings compare ordinally without regard to case.
 */
using System;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operators.Comparison
{
    public class EqualOperator : ComparisonOperator
    {
        public override string OperatorName { get; set; } = "=";

        protected override bool Compare(decimal left, decimal right)
        {
            return left == right;
        }

        protected override bool Compare(bool left, bool right)
        {
            return left == right;
        }

        /// <summary>
        /// Example: 'ABC' equals 'abc' here, so case variants of a literal count as equal.
        /// </summary>
        protected override bool Compare(string left, string right)
        {
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
    }
}
