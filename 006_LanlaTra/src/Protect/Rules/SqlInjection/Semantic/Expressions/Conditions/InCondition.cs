using System;
using System.Collections.Generic;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions
{
    public class InCondition : ConditionSqlExpression
    {
        public SqlExpression Left { get; set; }

        public SqlExpression Right { get; set; }

        /// <summary>
        /// Order matters: the tested value first, then the list or single value; a third throws.
        /// </summary>
        public override void AddExpression(SqlExpression expression)
        {
            switch (Expressions.Count)
            {
                case 0:
                    this.Left = expression;
                    break;
                case 1:
                    this.Right = expression;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(expression),
                        $"Expected only two expressions for this operator '{this.ConditionName}', but got more than two.");
            }

            base.AddExpression(expression);
        }

        protected override SqlExpression Reduce(ConditionParameters parameters)
        {
            // Both sides must reduce to some expression, though not necessarily to constants.
            if (parameters.Count == 2
                && parameters.TryGetReduced(0, out SqlExpression leftExpression)
                && parameters.TryGetReduced(1, out SqlExpression rightExpression))
            {
                var resultCondition = (bool?) null;

                // we need to get the right parameters in a unified way before we iterate over them
                var rightParameters = GetRightParameters(rightExpression);

                for (var i = 0; i < rightParameters.Count; i++)
                {
                    switch (leftExpression)
                    {
                        // Numbers compare as decimals, so 1 and 1.0 count as equal.
                        case NumberConstantSqlExpression lNumExpr when rightParameters.TryGetReduced(i, out NumberConstantSqlExpression rNumExpr):
                            // A match sets true and stays true whatever entries follow.
                            resultCondition = lNumExpr.CoerceToDecimal() == rNumExpr.CoerceToDecimal() ? true : resultCondition;
                            continue;
                        case StringConstantSqlExpression lStrExpr when rightParameters.TryGetReduced(i, out StringConstantSqlExpression rStrExpr):
                            resultCondition = string.Equals(lStrExpr.Value, rStrExpr.Value, StringComparison.OrdinalIgnoreCase)
                                ? true : resultCondition;
                            continue;
                        default:
                            // an "unknown" parameter, combined as OR: a match already found stays true
                            resultCondition = resultCondition | (bool?) null;
                            break;
                    }
                }

                if (resultCondition != null)
                    return new BooleanConstantSqlExpression { Value = true };
            }

            return base.Reduce(parameters);
        }

        /** The right side is either a container, whose expressions are the parameters, or a single expression,
         * which becomes the only parameter. This lets Reduce() iterate over both in the same way.
         */
        private static ConditionParameters GetRightParameters(SqlExpression rightExpression)
        {
            // Only a ContainerSqlExpression is expanded; any other expression becomes a one-item
            // list.
            var rightExpressions = (rightExpression as ContainerSqlExpression)?.Expressions;

            if (rightExpressions == null)
                rightExpressions = new List<SqlExpression> { rightExpression };

            return new ConditionParameters(rightExpressions);
        }

        public override string ConditionName { get; set; } = "IN";
    }
}
