using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using System;
using System.Linq;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.FlowControls
{
    /// <summary>
    /// Reduces CASE to its selected branch when the selectors are constants. An unknown WHEN stops
    /// reduction, while an unreduced non-unknown WHEN is skipped.
    /// </summary>
    public class CaseControl : ControlFlowExpression
    {
        public override string ControlName { get; set; } = "CASE";

        protected override SqlExpression Reduce(ControlParameters parameters)
        {
            #region ComplexCase

            // Form with an input expression: parameter 0 is the constant input and the rest are
            // WHEN pairs, with an optional trailing ELSE.
            if (parameters.Count >= 2 && parameters.TryGetReduced(0, out ConstantSqlExpression input))
            {
                // Loop through when expressions comparing each one with the input until one matches.
                for (int i = 1; i < parameters.Count; i++) 
                {
                    // Entries that are not WHEN pairs, such as the trailing ELSE, are skipped by
                    // this test.
                    if (parameters.TryGetReducedWhen(i, out SqlExpression left, out SqlExpression right))
                    {
                        var reducedLeft = left as ConstantSqlExpression;

                        // if some expression is not reduced.
                        if (reducedLeft == null)
                        {
                            // An UnknownSqlExpression could match at run time, so the whole CASE
                            // stays unreduced rather than picking a later branch.
                            if (left is UnknownSqlExpression)
                                return base.Reduce(parameters);
                            else
                                continue;
                        }

                        // if when is true then result is right
                        if (CompareSearchCase(input, reducedLeft))
                            return right;
                    }
                }

                // find a else success
                if (parameters.Count >= 3 && parameters.TryGetReduced(parameters.Count - 1, out ConstantSqlExpression case1Else))
                    return case1Else;
                // An ELSE value that is not constant makes the whole case expression unknown
                else if (parameters.Count >= 3 && !parameters.TryGetReduced(parameters.Count - 1, out WhenControl _))
                    return base.Reduce(parameters);
                else
                    return new NullConstantSqlExpression();
            }
            #endregion ComplexCase

            #region SimpleCase
            else if (parameters.Count >= 1 && parameters.TryGetReduced(0, out WhenControl generalWhen))
            {
                // Loop through when expressions until one evaluates true.
                for (int i = 0; i < parameters.Count; i++)
                {
                    // Here parameter 0 is itself a WHEN, so the loop starts at 0 and each WHEN
                    // must reduce to a boolean.
                    if (parameters.TryGetReducedWhen(i, out SqlExpression left, out SqlExpression right))
                    {
                        var condition = left as BooleanConstantSqlExpression;

                        // if some expression is not reduced.
                        if (condition == null)
                        {
                            // An unknown condition might be true, so later branches cannot be
                            // chosen safely.
                            if (left is UnknownSqlExpression)
                                return base.Reduce(parameters);
                            else
                                continue;
                        }

                        // if when is true then result is right
                        if (condition.Value)
                            return right;
                    }
                }

                // find a else success
                if (parameters.Count >= 2)
                {
                    // If the last parameter is a WHEN, there is no ELSE and the result is NULL.
                    if (parameters.TryGetReduced(parameters.Count - 1, out ConstantSqlExpression caseElse))
                        return caseElse;
                    // An ELSE value that is not constant makes the whole case expression unknown
                    else if (!parameters.TryGetReduced(parameters.Count - 1, out WhenControl _))
                        return base.Reduce(parameters);
                }

                return new NullConstantSqlExpression();
            }
            #endregion SimpleCase

            return base.Reduce(parameters);
        }

        /// <summary>
        /// True if parameters are equals
        /// </summary>
        private bool CompareSearchCase(ConstantSqlExpression lefExpression, ConstantSqlExpression rightExpression)
        {
            // The checks run in order and the first non-null answer wins; NULL comparisons come
            // first so NULL never equals anything, NULL included.
            return ReduceNulls(lefExpression, rightExpression)
                   ?? ReduceNumbers(lefExpression, rightExpression)
                   ?? ReduceStrings(lefExpression, rightExpression)
                   ?? ReduceBooleans(lefExpression, rightExpression)
                   ?? ReduceMixed(lefExpression, rightExpression)
                   ?? false;
        }

        private bool? ReduceNulls(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            if (reducedLeft is NullConstantSqlExpression || 
                reducedRight is NullConstantSqlExpression)
            {
                // NULL is a state, so:
                // null is not null
                // null is not 1
                // null is not 'something'

                return false;
            }
            return null;
        }
        private bool? ReduceNumbers(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            if (reducedLeft is NumberConstantSqlExpression a &&
                reducedRight is NumberConstantSqlExpression b)
            {
                // CovertedValues
                var valueLeft = a.CoerceToDecimal();
                // Numbers compare as decimals, so 1 and 1.0 are equal.
                var valueRight = b.CoerceToDecimal();

                return valueLeft == valueRight;
            }

            return null;
        }
        private bool? ReduceStrings(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            if (reducedLeft is StringConstantSqlExpression a &&
                reducedRight is StringConstantSqlExpression b)
            {
                // String equality ignores case, so 'ABC' matches 'abc'.
                return a.Value.Equals(b.Value, StringComparison.OrdinalIgnoreCase);
            }

            return null;
        }
        private bool? ReduceBooleans(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            if (reducedLeft is BooleanConstantSqlExpression a &&
                reducedRight is BooleanConstantSqlExpression b)
            {
                return a.Value == b.Value;
            }

            return null;
        }
        private bool? ReduceMixed(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            // last, but not least, try get Expression as string
            if (reducedLeft is ConstantSqlExpression a && reducedRight is ConstantSqlExpression b)
            {
                // Mixed types compare by their string forms without regard to case, so the number
                // 1 matches the string '1'.
                return a.GetStringValue().Equals(b.GetStringValue(), StringComparison.OrdinalIgnoreCase);
            }

            return null;
        }

        public override string ToString()
        {
            // Uses the original text of each sub-expression, not the reduced values.
            return $"CASE({string.Join(", ", Expressions.Select(x => x.Context.Text).ToArray())})";
        }
    }
}
