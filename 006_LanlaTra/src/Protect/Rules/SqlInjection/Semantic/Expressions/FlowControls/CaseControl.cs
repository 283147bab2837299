/*
 * Evaluates a SQL CASE expression ahead of time when its parts reduce to constants. The result is
 * the chosen THEN value, the ELSE value, a NULL constant, or an unknown expression when the
 * outcome cannot be decided. Two forms are handled: a simple CASE, whose constant first parameter
 * is compared with each WHEN input, and a searched CASE, whose WHEN conditions must reduce to
 * booleans. Parameters arrive already reduced through ControlParameters. Undecidable cases defer
 * to the base Reduce.
 */
using System;
using System.Linq;
using Telrario.Anltr.Sql;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.FlowControls
{
    public class CaseControl : ControlFlowExpression
    {
        public override string ControlName { get; set; } = "CASE";

        /// <summary>
        /// The simple form has parameters [search value, WHEN..., optional ELSE]; the searched form
        /// has [WHEN..., optional ELSE].
        /// </summary>
        protected override SqlExpression Reduce(ControlFlowExpression.ControlParameters parameters)
        {
            //CASE search-expression
            //    WHEN scalar-expression THEN {scalar-expression | NULL }[,...n]
            //    [ ELSE { scalar - expression | NULL } ]
            //END

            if (parameters.Count >= 2
                && parameters.TryGetReduced(0, out ConstantSqlExpression matchExpression))
            {
                // The loop starts at 1 because index 0 is the search value. The trailing ELSE is
                // visited too, but TryGetReducedWhen rejects anything that is not a two-child
                // WHEN.
                for (var whenIndex = 1; whenIndex < parameters.Count; whenIndex++)
                {
                    if (parameters.TryGetReducedWhen(whenIndex, out SqlExpression resultConditionExpression, out SqlExpression resultExpression))
                    {
                        // A condition that reduced to any other expression kind neither matches
                        // nor stops the scan, so the loop moves to the next WHEN.
                        switch (resultConditionExpression)
                        {
                            case ConstantSqlExpression reducedCondition:
                                {
                                    if (CompareSearchCase(matchExpression, reducedCondition))
                                    {
                                        //The CASE expression evaluates as the first condition match, in order
                                        return resultExpression;
                                    }
                                }
                                break;
                            // One undecidable WHEN input makes the whole result unknown, even if a
                            // later WHEN would match, because this earlier branch could have won.
                            case UnknownSqlExpression _:
                                {
                                    //The CASE expression is inconclusive
                                    return base.Reduce(parameters);
                                }
                        }
                    }
                }

                //The CASE expression may end with an ELSE statement
                if (parameters.Count >= 3
                    && parameters.TryGetReduced(parameters.Count - 1, out ConstantSqlExpression defaultExpression))
                {
                    // For example, CASE 3 WHEN 1 THEN 'a' ELSE 'c' END has parameters [3, WHEN,
                    // 'c']; when 3 does not match 1, the loop ends and 'c' is returned.
                    return defaultExpression;
                }

                // An ELSE value that is not constant makes the whole case expression unknown.
                if (parameters.Count >= 3
                    && !parameters.TryGetReduced(parameters.Count - 1, out WhenControl _))
                {
                    // Both ELSE checks need at least three parameters, so in [value, X] the last
                    // item is never read as an ELSE. A last parameter that is a WHEN means there
                    // is no ELSE.
                    return base.Reduce(parameters);
                }

                // No WHEN matched and there is no ELSE, so the CASE yields NULL.
                return new NullConstantSqlExpression();
            }

            // This branch is reached when the simple form did not apply. A leading WHEN marks a
            // searched CASE, and it survives reduction because WhenControl.Reduce returns the node
            // itself.
            if (parameters.Count >= 1
                && parameters.TryGetReduced(0, out WhenControl _))
            {
                for (var whenIndex = 0; whenIndex < parameters.Count; whenIndex++)
                {
                    if (parameters.TryGetReducedWhen(whenIndex, out SqlExpression resultConditionExpression, out SqlExpression resultExpression))
                    {
                        switch (resultConditionExpression)
                        {
                            // Only boolean constants decide a searched WHEN. A false one, or a
                            // constant of another kind such as a number, moves on to the next
                            // WHEN.
                            case BooleanConstantSqlExpression reducedCondition:
                                {
                                    if (reducedCondition.Value)
                                    {
                                        //The CASE expression evaluates as the first condition match, in order
                                        return resultExpression;
                                    }

                                    break;
                                }
                            case UnknownSqlExpression _:
                                {
                                    //The CASE expression is inconclusive
                                    return base.Reduce(parameters);
                                }
                        }
                    }
                }

                //The CASE expression may end with an ELSE statement
                if (parameters.Count >= 2
                    && parameters.TryGetReduced(parameters.Count - 1, out ConstantSqlExpression defaultExpression))
                {
                    // Two parameters are enough for an ELSE here because there is no search value:
                    // [WHEN, 'b'] returns 'b' when that WHEN condition reduced to false.
                    return defaultExpression;
                }

                // An ELSE value that is not constant makes the whole case expression unknown.
                if (parameters.Count >= 2
                    && !parameters.TryGetReduced(parameters.Count - 1, out WhenControl _))
                {
                    return base.Reduce(parameters);
                }

                return new NullConstantSqlExpression();
            }

            // A first parameter that reduced to neither a constant nor a WHEN, or a constant with
            // nothing after it, leaves the CASE unknown.
            return base.Reduce(parameters);
        }

        /// <summary>
        /// The first helper that returns a non-null answer decides the match. Nulls go first, so
        /// NULL never matches. Mixed comparison goes last, so same-kind pairs use their own rules
        /// before falling back to string forms.
        /// </summary>
        private bool CompareSearchCase(ConstantSqlExpression lefExpression, ConstantSqlExpression rightExpression)
        {
            var nullMatch = ReduceNulls(lefExpression, rightExpression);
            if (nullMatch != null)
            {
                return nullMatch.Value;
            }

            var numberMatch = ReduceNumbers(lefExpression, rightExpression);
            if (numberMatch != null)
            {
                return numberMatch.Value;
            }

            var stringMatch = ReduceStrings(lefExpression, rightExpression);
            if (stringMatch != null)
            {
                return stringMatch.Value;
            }

            var boolMatch = ReduceBooleans(lefExpression, rightExpression);
            if (boolMatch != null)
            {
                return boolMatch.Value;
            }

            var mixedMatch = ReduceMixed(lefExpression, rightExpression);
            if (mixedMatch != null)
            {
                return mixedMatch.Value;
            }

            return false;
        }

        /// <summary>
        /// A NULL on either side, even NULL against NULL, counts as no match, so CASE NULL WHEN
        /// NULL skips that branch.
        /// </summary>
        private bool? ReduceNulls(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            if (reducedLeft is NullConstantSqlExpression // Always false
                || reducedRight is NullConstantSqlExpression) // Always false
            {
                return false;
            }

            return null;
        }

        private bool? ReduceNumbers(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            if (reducedLeft is NumberConstantSqlExpression reducedNumberLeft
                && reducedRight is NumberConstantSqlExpression reducedNumberRight)
            {
                return reducedNumberLeft.CoerceToDecimal() == reducedNumberRight.CoerceToDecimal();
            }

            return null;
        }

        private bool? ReduceStrings(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            if (reducedLeft is StringConstantSqlExpression reducedStringLeft
                && reducedRight is StringConstantSqlExpression reducedStringRight)
            {
                // Matching ignores case under ordinal rules, so 'Admin' matches 'ADMIN'.
                return reducedStringLeft.Value.Equals(reducedStringRight.Value, StringComparison.OrdinalIgnoreCase);
            }

            return null;
        }

        private bool? ReduceBooleans(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            if (reducedLeft is BooleanConstantSqlExpression reducedBoolLeft
                && reducedRight is BooleanConstantSqlExpression reducedBoolRight)
            {
                return reducedBoolLeft.Value == reducedBoolRight.Value;
            }

            return null;
        }

        /// <summary>
        /// This is reached for constants of different kinds, such as a number against a string;
        /// both sides are converted with GetStringValue and compared ignoring case.
        /// </summary>
        private bool? ReduceMixed(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            if (reducedLeft is ConstantSqlExpression reducedLeftValue
                && reducedRight is ConstantSqlExpression reducedRightValue)
            {
                return reducedLeftValue.GetStringValue().Equals(reducedRightValue.GetStringValue(), StringComparison.OrdinalIgnoreCase);
            }

            return null;
        }

        public override string ToString()
        {
            return $"CASE({string.Join(", ", Expressions.Select(x => x.Context.Text).ToArray())})";
        }
    }
}
