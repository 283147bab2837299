/*
 * Folds a BETWEEN condition into a constant true or false when all three operands reduce to
 * constants of the same kind. AddExpression assigns Left, RightStart and RightEnd in the order
 * operands arrive. Reduce compares numbers as decimals, strings ordinally ignoring case, and
 * booleans as 1 or 0. Any other combination leaves the outcome undecided and passes the parameters
 * to the base reduction.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using System;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions {
    /// <summary>
    /// Represtents a Between condition.
    /// </summary>
    public class BetweenCondition : ConditionSqlExpression {
        /// <summary>
        /// Gets the left side of the BETWEEN.
        /// </summary>
        public SqlExpression Left { get; private set; }

        /// <summary>
        /// Gets the start of the BETWEEN range.
        /// </summary>
        public SqlExpression RightStart { get; private set; }

        /// <summary>
        /// Gets the end of the BETWEEN range.
        /// </summary>
        public SqlExpression RightEnd { get; private set; }

        /// <summary>
        /// Gets or sets the condition name for this BETWEEN condition.
        /// </summary>
        public override string ConditionName { get; set; } = "BETWEEN";

        /// <summary>
        /// Adds the provided SQL expression to this node.
        /// </summary>
        /// <param name="expression">The SQL expression to add to this node.</param>
        public sealed override void AddExpression(SqlExpression expression) {
            // The switch runs before base.AddExpression, so it sees how many operands are already
            // held: the first goes to Left, the second to RightStart, the third to RightEnd.
            switch (Expressions.Count) {
                case 0: Left = expression; break;
                case 1: RightStart = expression; break;
                case 2: RightEnd = expression; break;
                // A fourth operand throws here and so never reaches base.AddExpression.
                default: throw new InvalidExpressionException("Expected only three expressions for this operator '" + ConditionName + "', but got more than three.");
            }

            base.AddExpression(expression);
        }

        /// <summary>
        /// Reduces this condition based on its given parameters.
        /// </summary>
        /// <param name="parameters">The parameters to use to determine how to reduce this condition.</param>
        /// <returns>The newly reduced condition with its given parameters.</returns>
        protected override SqlExpression Reduce(ConditionParameters parameters) {
            // Null means the condition cannot be decided. It stays null unless one of the three
            // typed branches below matches.
            bool? result = default(bool?);

            // Only a parameter set of exactly three can fold; any other count goes straight to the
            // base reduction.
            if (parameters.Count == 3) {
                // Each position must reduce to a constant, and the && short-circuits, so later
                // positions are not tried once one fails.
                if (parameters.TryGetReduced(0, out ConstantSqlExpression left) && parameters.TryGetReduced(1, out ConstantSqlExpression between) && parameters.TryGetReduced(2, out ConstantSqlExpression right)) {
                    // All three must be numbers. A mix such as a number and a string falls through
                    // every branch and leaves result null.
                    if (left is NumberConstantSqlExpression leftNumber && between is NumberConstantSqlExpression betweenNumber && right is NumberConstantSqlExpression rightNumber) {
                        decimal valueLeft = 0, valueBetween = 0, valueRight = 0;
                        for (int i = 0; i < 3; i++) {
                            switch (i) {
                                case 0:
                                    valueLeft = leftNumber.CoerceToDecimal();
                                    break;
                                case 1:
                                    valueBetween = betweenNumber.CoerceToDecimal();
                                    break;
                                case 2:
                                    valueRight = rightNumber.CoerceToDecimal();
                                    break;
                            }
                        }

                        // Both ends are inclusive: 5 BETWEEN 1 AND 5 gives 5 >= 1 and 5 <= 5, so
                        // true. A reversed range such as 5 BETWEEN 9 AND 1 gives false.
                        result = (valueLeft >= valueBetween) && (valueLeft <= valueRight);
                    } else if (left is StringConstantSqlExpression leftString && between is StringConstantSqlExpression betweenString && right is StringConstantSqlExpression rightString) {
                        string valueLeft = null, valueBetween = null, valueRight = null;

                        for (int i = 0; i < 3; i++) {
                            switch (i) {
                                case 0:
                                    valueLeft = leftString.Value;
                                    break;
                                case 1:
                                    valueBetween = betweenString.Value;
                                    break;
                                case 2:
                                    valueRight = rightString.Value;
                                    break;
                            }
                        }

                        // Case is ignored, so 'b' BETWEEN 'A' AND 'C' is true because 'b' compares
                        // at or after 'A' and at or before 'C'.
                        result = (string.Compare(valueLeft, valueBetween, StringComparison.OrdinalIgnoreCase) >= 0) && (string.Compare(valueLeft, valueRight, StringComparison.OrdinalIgnoreCase) <= 0);
                    } else if (left is BooleanConstantSqlExpression leftBoolean && between is BooleanConstantSqlExpression betweenBoolean && right is BooleanConstantSqlExpression rightBoolean) {
                        // False maps to 0 and true to 1, so TRUE BETWEEN FALSE AND TRUE gives 1 >=
                        // 0 and 1 <= 1, which is true.
                        var valueLeft = leftBoolean.Value ? 1 : 0;
                        var valueBetween = betweenBoolean.Value ? 1 : 0;
                        var valueRight = rightBoolean.Value ? 1 : 0;

                        result = (valueLeft >= valueBetween) && (valueLeft <= valueRight);
                    }
                }
            }

            // A decided result replaces the whole condition with a boolean constant.
            if (result != null) {
                return new BooleanConstantSqlExpression() { Value = result.Value };
            }

            // An undecided condition is left to the base class's reduction.
            return base.Reduce(parameters);
        }
    }
}
