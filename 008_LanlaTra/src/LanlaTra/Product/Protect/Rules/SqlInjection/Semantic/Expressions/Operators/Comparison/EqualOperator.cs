/*
 * Supplies the equality test for each operand kind that ComparisonOperator folds. Decimals and
 * booleans compare by value, and strings compare ordinally ignoring case, so "ABC" equals "abc".
 */
using System;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Operators.Comparison {
    public class EqualOperator : ComparisonOperator {
        public override string OperatorName { get; set; } = "=";

        protected override bool Compare(decimal left, decimal right) {
            return left == right;
        }

        protected override bool Compare(bool left, bool right) {
            return left == right;
        }

        protected override bool Compare(string left, string right) {
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
    }
}
