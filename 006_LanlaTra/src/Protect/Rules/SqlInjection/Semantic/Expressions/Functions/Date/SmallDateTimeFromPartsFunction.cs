/*
 * Folds a SMALLDATETIMEFROMPARTS call with five numeric constant arguments into a string constant
 * tagged as smalldatetime. The arguments become the year, month, day, hour and minute of a
 * DateTime whose seconds are fixed at zero, and the shared helper formats it. A wrong count, a
 * non-numeric argument, or an exception from the casts or the constructor falls back to the base
 * reduction.
 */
using System;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class SmallDateTimeFromPartsFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "SMALLDATETIMEFROMPARTS";

        /// <inheritdoc />
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // Exactly five arguments are needed, because this form has no seconds argument.
            if (parameters.Count == 5)
            {
                // Parts such as minute 60 or day 32 make the DateTime constructor throw, and the
                // empty catch turns that into the fallback.
                try
                {
                    if (// Get the values for the date and time information
                        parameters.TryGetReduced(0, out NumberConstantSqlExpression year)
                        && parameters.TryGetReduced(1, out NumberConstantSqlExpression month)
                        && parameters.TryGetReduced(2, out NumberConstantSqlExpression day)
                        && parameters.TryGetReduced(3, out NumberConstantSqlExpression hour)
                        && parameters.TryGetReduced(4, out NumberConstantSqlExpression minute))
                    {
                        // Create a date time instance with the information
                        var dateToCompute = new DateTime(
                            (int) year.CoerceToDecimal(),
                            (int) month.CoerceToDecimal(),
                            (int) day.CoerceToDecimal(),
                            (int) hour.CoerceToDecimal(),
                            (int) minute.CoerceToDecimal(),
                            0);

                        // The seconds are always zero, so hour 8 with minute 15 becomes 08:15:00
                        // in the value handed to the formatter.
                        return StringConstantSqlExpressionHelper.CreateExpressionWithDefaultDateTimeFormat(
                            dateToCompute,
                            "smalldatetime");
                    }
                }
                catch
                {
                    // Ignored, so we just carry the base expression copy
                }
            }

            return base.Reduce(parameters);
        }
    }
}
