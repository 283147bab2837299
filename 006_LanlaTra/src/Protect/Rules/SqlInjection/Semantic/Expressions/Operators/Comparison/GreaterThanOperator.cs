/*
 * Greater-than comparison over numbers, booleans and strings for the comparison base class.
 */
using System;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operators.Comparison
{
    public class GreaterThanOperator: ComparisonOperator
    {
        public override string OperatorName { get; set; } = ">";

        protected override bool Compare(decimal left, decimal right)
        {
            return left > right;
        }

        protected override bool Compare(bool left, bool right)
        {
            // Booleans compare as 1 and 0, so true > false holds and false > true does not.
            return Convert.ToInt32(left) > Convert.ToInt32(right);
        }

        protected override bool Compare(string left, string right)
        {
            return string.Compare(left, right, StringComparison.OrdinalIgnoreCase) > 0;
        }
    }
}
