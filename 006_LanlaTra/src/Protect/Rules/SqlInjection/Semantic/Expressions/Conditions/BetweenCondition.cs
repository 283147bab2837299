/*
 * Models the BETWEEN condition as three positional operands, and folds it into a boolean constant
 * when all three reduce to constants of one kind. AddExpression fills Left, RightStart and
 * RightEnd in arrival order before handing each operand to the base list. Reduce then compares the
 * reduced operands, including both ends of the range. Mixed or non-constant operands leave the
 * condition to the base reduction.
 */
using System;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions
{
    public class BetweenCondition : ConditionSqlExpression
    {
        public SqlExpression Left { get; private set; }

        public SqlExpression RightStart { get; private set; }

        public SqlExpression RightEnd { get; private set; }

        /// <summary>
        /// The slot is chosen from how many operands the base list already holds, so a fourth call
        /// throws before anything is added.
        /// </summary>
        public sealed override void AddExpression(SqlExpression expression)
        {
            switch (Expressions.Count)
            {
                case 0:
                    this.Left = expression;
                    break;
                case 1:
                    this.RightStart = expression;
                    break;
                case 2:
                    this.RightEnd = expression;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(expression),
                        $"Expected only three expressions for this operator '{this.ConditionName}', but got more than three.");
            }

            base.AddExpression(expression);
        }

        protected override SqlExpression Reduce(ConditionParameters parameters)
        {
            // All three operands must reduce to constants; any other operand count skips straight
            // to the base reduction.
            if (parameters.Count == 3
                && parameters.TryGetReduced(0, out ConstantSqlExpression leftExpr)
                && parameters.TryGetReduced(1, out ConstantSqlExpression startExpr)
                && parameters.TryGetReduced(2, out ConstantSqlExpression endExpr))
            {
                var resultCondition = (bool?) null;

                // NumberConstantSqlExpressions
                if (leftExpr is NumberConstantSqlExpression lNumExpr
                    && startExpr is NumberConstantSqlExpression sNumExpr
                    && endExpr is NumberConstantSqlExpression eNumExpr)
                {
                    // Numbers compare as decimals with both ends included: 5 BETWEEN 1 AND 5 gives
                    // 5 >= 1 and 5 <= 5, so true.
                    var lNum = lNumExpr.CoerceToDecimal();
                    var sNum = sNumExpr.CoerceToDecimal();
                    var eNum = eNumExpr.CoerceToDecimal();

                    resultCondition = lNum >= sNum && lNum <= eNum;
                }

                // StringConstantSqlExpressions
                if (leftExpr is StringConstantSqlExpression lStrExpr
                    && startExpr is StringConstantSqlExpression sStrExpr
                    && endExpr is StringConstantSqlExpression eStrExpr)
                {
                    var lStr = lStrExpr.Value;
                    var sStr = sStrExpr.Value;
                    var eStr = eStrExpr.Value;

                    // The comparison is ordinal and case-insensitive, so 'b' BETWEEN 'A' AND 'C'
                    // is true.
                    resultCondition = string.Compare(lStr, sStr, StringComparison.OrdinalIgnoreCase) >= 0
                                      && string.Compare(lStr, eStr, StringComparison.OrdinalIgnoreCase) <= 0;
                }

                // BooleanConstantSqlExpressions
                if (leftExpr is BooleanConstantSqlExpression lBoolExpr
                    && startExpr is BooleanConstantSqlExpression sBoolExpr
                    && endExpr is BooleanConstantSqlExpression eBoolExpr)
                {
                    // Booleans map to 1 and 0, so TRUE BETWEEN FALSE AND TRUE gives 1 >= 0 and 1
                    // <= 1, which is true.
                    var lBool = lBoolExpr.Value ? 1 : 0;
                    var sBool = sBoolExpr.Value ? 1 : 0;
                    var eBool = eBoolExpr.Value ? 1 : 0;

                    resultCondition = lBool >= sBool && lBool <= eBool;
                }

                // Null here means the three constants were not all numbers, all strings or all
                // booleans.
                if (resultCondition != null)
                    return new BooleanConstantSqlExpression { Value = resultCondition.Value };
            }

            return base.Reduce(parameters);
        }

        public override string ConditionName { get; set; } = "BETWEEN";
    }
}
