/*
 * Folds an SQL `IN` test between two constant operands into a boolean literal when it can. The
 * first added child is the tested value, and the second is the list, which may be a container of
 * items or a single expression. Reduce compares the reduced left side with each reduced item,
 * numbers as decimals and strings ignoring case. It returns a true literal once any item has
 * matched; every other case goes to the base reduction.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Constants;

    /// <inheritdoc cref="ConditionSqlExpression" />
    public class InCondition : ConditionSqlExpression
    {
        public override string ConditionName { get; set; } = "IN";

        public SqlExpression Left { get; set; }

        public SqlExpression Right { get; set; }

        public override void AddExpression(SqlExpression expression)
        {
            // Count is read before base.AddExpression, so it is the number of children already
            // held: 0 makes this the left operand, 1 the right, and a third child throws.
            switch (Expressions.Count)
            {
                case 0:
                    Left = expression;
                    break;
                case 1:
                    Right = expression;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(expression),
                        $"Expected only two expressions for this operator '{ConditionName}', but got more than two.");
            }

            base.AddExpression(expression);
        }

        /// <inheritdoc />
        protected override SqlExpression Reduce(ConditionParameters parameters)
        {
            if (parameters.Count is 2)
            {
                if (parameters.TryGetReduced(0, out SqlExpression left))
                {
                    // Stays null unless some list item equals the left constant. Every branch
                    // either sets it to true or leaves it, so it is never false.
                    bool? result = null;

                    if (parameters.TryGetReduced(1, out SqlExpression right))
                    {
                        // A right side of (1, 2, 3) becomes three items, and a lone expression
                        // becomes a one-item list.
                        var rights = ExpandRight(right);

                        for (var i = 0; i < rights.Count; i++)
                        {
                            switch (left)
                            {
                                // Both sides are coerced to decimal, so 3 IN (3.0) matches: 3 ==
                                // 3.0 gives true.
                                case NumberConstantSqlExpression leftNumber
                                    when rights.TryGetReduced(i, out NumberConstantSqlExpression rightNumber):
                                    result = leftNumber.CoerceToDecimal() == rightNumber.CoerceToDecimal()
                                        ? true
                                        : result;
                                    break;
                                // 'abc' IN ('ABC') matches because the comparison is ordinal and
                                // case-insensitive.
                                case StringConstantSqlExpression leftString
                                    when rights.TryGetReduced(i, out StringConstantSqlExpression rightString):
                                    result = string.Equals(leftString.Value, rightString.Value, StringComparison.OrdinalIgnoreCase)
                                        ? true
                                        : result;
                                    break;
                                // Any pairing other than number-number or string-string is unknown,
                                // combined as OR, so a match already found stays true.
                                default:
                                    result = result | (bool?)null;
                                    break;
                            }
                        }
                    }

                    // A value is only present after a match, so the literal is always true; with
                    // no match the expression goes to the base reduction.
                    if (result.HasValue)
                    {
                        return new BooleanConstantSqlExpression
                        {
                            Value = true,
                        };
                    }
                }
            }

            return base.Reduce(parameters);
        }

        private static ConditionParameters ExpandRight(SqlExpression expression) =>
            new ConditionParameters(
                (expression is ContainerSqlExpression container ? container.Expressions : null)
                ?? new List<SqlExpression> { expression });
    }
}
