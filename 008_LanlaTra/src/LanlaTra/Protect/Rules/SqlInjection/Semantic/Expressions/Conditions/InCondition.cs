/*
 * Represents x IN list with a left value and a right operand. It reduces to true when the left
 * reduces to a number or string constant that equals an item of the right side. GetRightParameters
 * unpacks the right side into its items. When no match is found, the base reduction is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions
{
    public class InCondition : ConditionSqlExpression
    {
        public override string ConditionName { get; set; } = "IN";

        public SqlExpression Left { get; set; }
        public SqlExpression Right { get; set; }
        
        /// <summary>
        /// Fills Left, then Right, by the count already stored; a third expression throws before
        /// reaching base.AddExpression.
        /// </summary>
        public override void AddExpression(SqlExpression expression)
        {
            switch (this.Expressions.Count)
            {
                case 0: Left = expression; break;
                case 1: Right = expression; break;
                default: throw new ArgumentOutOfRangeException(nameof(expression), $"Expected only two expressions for this operator '{ConditionName}', but got more than two.");
            } 
            base.AddExpression(expression);
        }
        
        protected override SqlExpression Reduce(ConditionParameters parameters)
        {
            if (parameters.Count == 2)
            {
                if (!parameters.TryGetReduced<SqlExpression>(0, out SqlExpression leftExpr)
                    || !parameters.TryGetReduced<SqlExpression>(1, out SqlExpression rightExpr))
                { }
                else
                {
                    // Starts unknown and is only ever set to true, by a match; unmatched or
                    // unreduced items leave it null. So the condition folds to a constant only
                    // when some item matches.
                    bool? anyMatch = null;
                    if(leftExpr is NumberConstantSqlExpression leftNumExpr)
                    {
                        var rightParameters = GetRightParameters(rightExpr);
                        for (int i = 0; i < rightParameters.Count; i++)
                        {
                            // An item that is not a number constant is unknown, combined as OR.
                            // A match already found stays true.
                            if (!rightParameters.TryGetReduced<NumberConstantSqlExpression>(i, out NumberConstantSqlExpression rightNumExpr))
                                anyMatch = anyMatch | (bool?)null;
                            else
                            {
                                // Numbers compare as decimals, so 2 IN (1, 2.0) matches at the
                                // second item.
                                if (leftNumExpr.CoerceToDecimal() == rightNumExpr.CoerceToDecimal())
                                    anyMatch = true | anyMatch;
                            }
                        }
                    }
                    else if(leftExpr is StringConstantSqlExpression leftStrExpr)
                    {
                        var rightParameters = GetRightParameters(rightExpr);
                        for (int i = 0; i < rightParameters.Count; i++)
                        {
                            if (!rightParameters.TryGetReduced<StringConstantSqlExpression>(i, out StringConstantSqlExpression rightStrExpr))
                                anyMatch = anyMatch | (bool?)null;
                            else
                            {
                                // String items match ignoring case, so 'abc' matches 'ABC'.
                                if (String.Equals(leftStrExpr.Value, rightStrExpr.Value, StringComparison.OrdinalIgnoreCase))
                                    anyMatch = true | anyMatch;
                            }
                        }
                    }
                    if (anyMatch != null)
                        return new BooleanConstantSqlExpression()
                        {
                            Value = anyMatch.Value
                        };
                }
            }
            return base.Reduce(parameters);
        }

        /// <summary>
        /// A ContainerSqlExpression on the right yields its own item list. Any other expression, or
        /// a container whose list is null, becomes a one-item list, so 5 IN 7 compares against 7
        /// alone.
        /// </summary>
        private static ConditionParameters GetRightParameters(SqlExpression rightExpression)
        {
            IList<SqlExpression> rightExpressions = (rightExpression as ContainerSqlExpression)?.Expressions;
            if (rightExpressions == null)
                rightExpressions = new List<SqlExpression>() { rightExpression };
            return new ConditionParameters(rightExpressions);
        }
    }
}
