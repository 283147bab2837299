/*
 * Folds a DATETIMEFROMPARTS call whose seven arguments are all numeric constants into a string
 * constant tagged as datetime. The arguments map in order to year, month, day, hour, minute,
 * second and milliseconds of a DateTime, which StringConstantSqlExpressionHelper formats. Any
 * other count, a non-numeric argument, or an exception from the casts or the constructor falls
 * back to the base reduction.
 */
using System;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class DateTimeFromPartsFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "DATETIMEFROMPARTS";

        /// <inheritdoc />
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // Exactly seven arguments are required, so the milliseconds argument cannot be left
            // out.
            if (parameters.Count == 7)
            {
                // Bad parts throw rather than return false: the DateTime constructor rejects
                // milliseconds of 1000 or more and a day past the end of its month, and the int
                // casts overflow on huge numbers.
                try
                {
                    if (// Get the values for the date and time information
                        parameters.TryGetReduced(0, out NumberConstantSqlExpression year)
                        && parameters.TryGetReduced(1, out NumberConstantSqlExpression month)
                        && parameters.TryGetReduced(2, out NumberConstantSqlExpression day)
                        && parameters.TryGetReduced(3, out NumberConstantSqlExpression hour)
                        && parameters.TryGetReduced(4, out NumberConstantSqlExpression minute)
                        && parameters.TryGetReduced(5, out NumberConstantSqlExpression second)
                        && parameters.TryGetReduced(6, out NumberConstantSqlExpression milliseconds))
                    {
                        // Create a date time instance with the information
                        var dateToCompute = new DateTime(
                            (int) year.CoerceToDecimal(),
                            (int) month.CoerceToDecimal(),
                            (int) day.CoerceToDecimal(),
                            (int) hour.CoerceToDecimal(),
                            (int) minute.CoerceToDecimal(),
                            (int) second.CoerceToDecimal(),
                            (int) milliseconds.CoerceToDecimal());

                        // Formatting goes through the shared helper with the datetime type name,
                        // the same call and type name the GETDATE reduction uses.
                        return StringConstantSqlExpressionHelper.CreateExpressionWithDefaultDateTimeFormat(
                            dateToCompute,
                            "datetime");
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
