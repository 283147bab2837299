/*
 * Folds a one-argument DAY call into an integer constant holding the day of the month. A string
 * literal is tried first with DateTimeOffset.TryParse. Otherwise
 * DateFunctionsHelper.TryConvertNumericToDateTime turns a numeric constant into a date. Anything
 * else falls back to the base reduction.
 */
using System;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Helpers;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class DayFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "DAY";

        /// <inheritdoc />
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 1)
            {
                if (parameters.TryGetReduced(0, out StringConstantSqlExpression literal)
                    && DateTimeOffset.TryParse(literal.Value, out DateTimeOffset date))
                {
                    return new IntegerConstantSqlExpression {Value = date.Day};
                }

                // Reached when the argument is not a string or its text does not parse, so a
                // numeric constant can still stand for a date.
                if (parameters.TryGetReduced(0, out NumberConstantSqlExpression numeric)
                    && DateFunctionsHelper.TryConvertNumericToDateTime(
                        numeric.CoerceToDecimal(),
                        out DateTimeOffset numericDate))
                {
                    return new IntegerConstantSqlExpression {Value = numericDate.Day};
                }
            }

            return base.Reduce(parameters);
        }
    }
}
