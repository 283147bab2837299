/*
 * Folds a one-argument YEAR call into an integer constant holding the year. A string literal is
 * tried first with DateTimeOffset.TryParse. Otherwise
 * DateFunctionsHelper.TryConvertNumericToDateTime turns a numeric constant into a date. Anything
 * else falls back to the base reduction.
 */
using System;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Helpers;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class YearFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "YEAR";

        /// <inheritdoc />
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 1)
            {
                // The string path runs first, so a literal that parses never reaches the numeric
                // conversion below.
                if (parameters.TryGetReduced(0, out StringConstantSqlExpression literal)
                    && DateTimeOffset.TryParse(literal.Value, out DateTimeOffset date))
                {
                    return new IntegerConstantSqlExpression {Value = date.Year};
                }

                // Reached when the argument is not a string or its text does not parse, so a
                // numeric constant can still stand for a date.
                if (parameters.TryGetReduced(0, out NumberConstantSqlExpression numeric)
                    && DateFunctionsHelper.TryConvertNumericToDateTime(
                        numeric.CoerceToDecimal(),
                        out DateTimeOffset numericDate))
                {
                    return new IntegerConstantSqlExpression {Value = numericDate.Year};
                }
            }

            return base.Reduce(parameters);
        }
    }
}
