/*
 * Folds a TIMEFROMPARTS call with five numeric constant arguments into a string constant tagged as
 * time. Hour, minute and second are placed on a fixed calendar day only so that a DateTime can
 * validate them. The fractions and precision arguments go to
 * DateFunctionsHelper.TryGetFractionalPart for the suffix. A wrong count, a non-numeric argument,
 * a rejected fraction or any exception falls back to the base reduction.
 */
using System;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Helpers;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class TimeFromPartsFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "TIMEFROMPARTS";

        /// <inheritdoc />
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // Five arguments are needed: hour, minute, second, fractions and precision, in that
            // order.
            if (parameters.Count == 5)
            {
                // Hour 24, minute 60 or second 60 make the DateTime constructor throw, and the
                // catch turns that into the fallback.
                try
                {
                    if (// Get the values for the date and time information
                        parameters.TryGetReduced(0, out NumberConstantSqlExpression hour)
                        && parameters.TryGetReduced(1, out NumberConstantSqlExpression minute)
                        && parameters.TryGetReduced(2, out NumberConstantSqlExpression second)
                        && parameters.TryGetReduced(3, out NumberConstantSqlExpression fractions)
                        && parameters.TryGetReduced(4, out NumberConstantSqlExpression precision))
                    {
                        // Create a date time instance with the information
                        var dateToCompute = new DateTime(
                            1900,
                            1,
                            1,
                            (int) hour.CoerceToDecimal(),
                            (int) minute.CoerceToDecimal(),
                            (int) second.CoerceToDecimal());

                        // Create a fractional part, if there is one
                        if (DateFunctionsHelper.TryGetFractionalPart(
                            (int) fractions.CoerceToDecimal(),
                            (int) precision.CoerceToDecimal(),
                            out string fractionalPart))
                        {
                            // Only HH:mm:ss is formatted, so the fixed day never appears: hour 7,
                            // minute 3 and second 9 give "07:03:09", followed by the suffix.
                            return new StringConstantSqlExpression
                            {
                                Value = string.Format("{0:HH:mm:ss}{1}", dateToCompute, fractionalPart),
                                InferredDataType = "time"
                            };
                        }
                    }
                }
                catch
                {
                    // Ignored, so we just carry the base expression copy
                }
            }

            // Also reached when the helper rejects the fractions and precision pair, because the
            // return above sits inside that check.
            return base.Reduce(parameters);
        }
    }
}
