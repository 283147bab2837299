/*
 * Folds a DATETIMEFROMPARTS call with seven numeric constant arguments into a datetime-typed
 * string constant. It builds a DateTime from year, month, day, hour, minute, second and
 * millisecond and passes it to the shared default-format helper; any other shape goes to the base
 * reduction.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using System;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class DateTimeFromPartsFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "DATETIMEFROMPARTS";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // Only the seven-argument form is folded, and other counts go straight to the base
            // reduction.
            if (parameters.Count != 7) return base.Reduce(parameters);

            try
            {
                if (
                    parameters.TryGetReduced<NumberConstantSqlExpression>(0, out var yearArgument) &&
                    parameters.TryGetReduced<NumberConstantSqlExpression>(1, out var monthArgument) &&
                    parameters.TryGetReduced<NumberConstantSqlExpression>(2, out var dayArgument) &&
                    parameters.TryGetReduced<NumberConstantSqlExpression>(3, out var hourArgument) &&
                    parameters.TryGetReduced<NumberConstantSqlExpression>(4, out var minuteArgument) &&
                    parameters.TryGetReduced<NumberConstantSqlExpression>(5, out var secondArgument) &&
                    parameters.TryGetReduced<NumberConstantSqlExpression>(6, out var millisecondArgument)
                )
                {
                    // The int casts truncate each decimal. Out-of-range parts, such as a
                    // millisecond of 1000 or a day of 32, make the constructor throw, which lands
                    // in the empty catch and then the fallback.
                    var date = new DateTime(
                        (int) yearArgument.CoerceToDecimal(),
                        (int) monthArgument.CoerceToDecimal(),
                        (int) dayArgument.CoerceToDecimal(),
                        (int) hourArgument.CoerceToDecimal(),
                        (int) minuteArgument.CoerceToDecimal(),
                        (int) secondArgument.CoerceToDecimal(),
                        (int) millisecondArgument.CoerceToDecimal()
                    );
                    // The helper receives the DateTime and the type name datetime, and the text
                    // layout is decided there.
                    return Constants.StringConstantSqlExpressionHelper.CreateExpressionWithDefaultDateTimeFormat(date, "datetime");
                }
            }
            catch
            {
                // Just ignore this at the moment, we'll put it through the regular sql parsing
            }

            return base.Reduce(parameters);
        }
    }
}
