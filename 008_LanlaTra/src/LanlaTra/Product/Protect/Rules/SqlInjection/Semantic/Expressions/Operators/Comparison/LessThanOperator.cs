/*
 * Supplies the strict less-than test for each operand kind. Booleans compare as 0 and 1, so false
 * < true holds. Strings compare ordinally ignoring case.
 */
using System;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Operators.Comparison {
    public class LessThanOperator : ComparisonOperator {
        public override string OperatorName { get; set; } = "<";

        protected override bool Compare(decimal left, decimal right) {
            return left < right;
        }

        protected override bool Compare(bool left, bool right) {
            return Convert.ToInt32(left) < Convert.ToInt32(right);
        }

        protected override bool Compare(string left, string right) {
            return string.Compare(left, right, StringComparison.OrdinalIgnoreCase) < 0;
        }
    }
}
