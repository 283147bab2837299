/*
 * Equality comparison for the reduced constant pairs passed on by the comparison base class.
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
        /// Ordinal match that ignores case, so 'abc' = 'ABC' reduces to true.
        /// </summary>
        protected override bool Compare(string left, string right)
        {
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
    }
}
