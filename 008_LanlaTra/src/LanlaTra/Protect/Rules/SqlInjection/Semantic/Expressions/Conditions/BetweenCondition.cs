/*
 * Represents x BETWEEN a AND b, with the three operands kept in order. It reduces to a boolean
 * constant when all three reduce to constants of one kind. Numbers compare as decimals, strings
 * ordinally ignoring case, and booleans as 0 and 1, with both bounds inclusive. Any other mix of
 * kinds is left to the base reduction.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions
{
    public class BetweenCondition : ConditionSqlExpression
    {
        public override string ConditionName { get; set; } = "BETWEEN";

        public SqlExpression Left { get; private set; }
        public SqlExpression RightStart { get; private set; }
        public SqlExpression RightEnd { get; private set; }

        /// <summary>
        /// Each call fills the next slot by the count of expressions already added, so operands
        /// must arrive as value, start, end. A fourth call throws before base.AddExpression, so the
        /// stored list stays at three.
        /// </summary>
        public sealed override void AddExpression(SqlExpression expression)
        {
            switch (this.Expressions.Count)
            {
                case 0: Left = expression; break;
                case 1: RightStart = expression; break;
                case 2: RightEnd = expression; break;
                default: throw new ArgumentOutOfRangeException(nameof(expression), $"Expected only three expressions for this operator '{ConditionName}', but got more than three.");
            }
            base.AddExpression(expression);
        }

        protected override SqlExpression Reduce(ConditionParameters parameters)
        {
            // Reduction is tried only with exactly three operands. When any of them fails to
            // reduce to a constant, the empty block falls through to the base reduction.
            if (parameters.Count == 3)
            {
                if (!parameters.TryGetReduced<ConstantSqlExpression>(0, out ConstantSqlExpression valueExpr)
                    || !parameters.TryGetReduced<ConstantSqlExpression>(1, out ConstantSqlExpression rightStartExpr)
                    || !parameters.TryGetReduced<ConstantSqlExpression>(2, out ConstantSqlExpression rightEndExpr))
                { }
                else if(valueExpr is NumberConstantSqlExpression valueNumExpr
                        && rightStartExpr is NumberConstantSqlExpression rightStartNumExpr
                        && rightEndExpr is NumberConstantSqlExpression rightEndNumExpr)
                {
                    // Example: 5 BETWEEN 1 AND 10 checks 5 >= 1 and 5 <= 10, giving true; 10
                    // itself also passes since both ends are inclusive.
                    var value = valueNumExpr.CoerceToDecimal();
                    var rightStart = rightStartNumExpr.CoerceToDecimal();
                    var rightEnd = rightEndNumExpr.CoerceToDecimal();

                    return new BooleanConstantSqlExpression()
                    {
                        Value = value >= rightStart && value <= rightEnd
                    };
                }
                else if (valueExpr is StringConstantSqlExpression valueTextExpr
                    && rightStartExpr is StringConstantSqlExpression rightStartTextExpr
                    && rightEndExpr is StringConstantSqlExpression rightEndTextExpr)
                {
                    var value = valueTextExpr.Value;
                    var rightStart = rightStartTextExpr.Value;
                    var rightEnd = rightEndTextExpr.Value;

                    // 'b' BETWEEN 'A' AND 'C' is true because case is ignored.
                    return new BooleanConstantSqlExpression()
                    {
                        Value = String.Compare(value, rightStart, StringComparison.OrdinalIgnoreCase) >= 0 && String.Compare(value, rightEnd, StringComparison.OrdinalIgnoreCase) <= 0
                    };
                }
                else if (valueExpr is BooleanConstantSqlExpression valueBoolExpr
                    && rightStartExpr is BooleanConstantSqlExpression rightStartBoolExpr
                    && rightEndExpr is BooleanConstantSqlExpression rightEndBoolExpr)
                {
                    // Example: true BETWEEN false AND true maps to 1 between 0 and 1, giving true.
                    var value = valueBoolExpr.Value ? 1 : 0;
                    var rightStart = rightStartBoolExpr.Value ? 1 : 0;
                    var rightEnd = rightEndBoolExpr.Value ? 1 : 0;

                    return new BooleanConstantSqlExpression()
                    {
                        Value = value >= rightStart && value <= rightEnd
                    };
                }
            }

            return base.Reduce(parameters);
        }
    }
}
