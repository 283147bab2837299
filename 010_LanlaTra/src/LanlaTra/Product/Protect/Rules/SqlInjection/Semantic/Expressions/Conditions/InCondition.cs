using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using System;
using System.Collections.Generic;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions {
    /// <summary>
    /// Represents an IN condition.
    /// </summary>
    public class InCondition : ConditionSqlExpression {
        /// <summary>
        /// Gets or sets the name associated with this condition type.
        /// </summary>
        public override string ConditionName { get; set; } = "IN";

        /// <summary>
        /// Gets the left side of the IN.
        /// </summary>
        public SqlExpression Left { get; set; }

        /// <summary>
        /// Gets the right side of the IN.
        /// </summary>
        public SqlExpression Right { get; set; }

        /// <summary>
        /// Adds the provided SQL expression to this node.
        /// </summary>
        /// <param name="expression">The SQL expression to add to this node.</param>
        public override void AddExpression(SqlExpression expression) {
            // Position is fixed by order of arrival. The first expression is the tested value and
            // the second is the list or single value. A third expression throws before it is
            // stored.
            switch (Expressions.Count) {
                case 0: Left = expression; break;
                case 1: Right = expression; break;
                default: throw new InvalidExpressionException("Expected only two expressions for this operator '" + ConditionName + "', but got more than two.");
            }

            base.AddExpression(expression);
        }

        /// <summary>
        /// Reduces this condition based on its given parameters.
        /// </summary>
        /// <param name="parameters">The parameters to use to determine how to reduce this condition.</param>
        /// <returns>The newly reduced condition with its given parameters.</returns>
        protected override SqlExpression Reduce(ConditionParameters parameters) {
            // The left value is compared against every right item. found becomes true only on a
            // match, so this condition never reduces to false.
            if (parameters.Count == 2) {
                if (parameters.TryGetReduced(0, out SqlExpression leftExpr) && parameters.TryGetReduced(1, out SqlExpression rightSide)) {
                    bool? found = default(bool?);
                    ConditionParameters rightParams = GetRightParameters(rightSide);
                    for (int i = 0; i < rightParams.Count; i++) {
                        var rightExpr = leftExpr;
                        // Numbers are compared by their decimal value, so 1 and 1.0 count as
                        // equal.
                        if ((rightExpr is NumberConstantSqlExpression leftNumber) && rightParams.TryGetReduced(i, out NumberConstantSqlExpression rightNumber)) {
                            found = leftNumber.CoerceToDecimal() == rightNumber.CoerceToDecimal() ? true : found;
                        } else if ((rightExpr is StringConstantSqlExpression leftString) && rightParams.TryGetReduced(i, out StringConstantSqlExpression rightString)) {
                            // String matching ignores case and uses ordinal comparison, so 'abc'
                            // IN ('ABC') reduces to true.
                            found = string.Equals(leftString.Value, rightString.Value, StringComparison.OrdinalIgnoreCase) ? true : found;
                        } else {
                            // An item that cannot be compared is unknown, combined as OR. A
                            // match already found stays true.
                            found = found | default(bool?);
                        }
                    }

                    if (found != null) {
                        return new BooleanConstantSqlExpression() { Value = found.Value };
                    }
                }
            }

            return base.Reduce(parameters);
        }

        /// <summary>
        /// A container's child expressions become the list of candidates. Any other expression is
        /// wrapped as a single candidate.
        /// </summary>
        private static ConditionParameters GetRightParameters(SqlExpression rightExpression) {
            var container = rightExpression as ContainerSqlExpression;
            var expressions = rightExpression is ContainerSqlExpression ? container.Expressions : null;
            if (expressions == null) {
                expressions = new List<SqlExpression>();
                expressions.Add(rightExpression);
            }

            return new ConditionParameters(expressions);
        }
    }
}
