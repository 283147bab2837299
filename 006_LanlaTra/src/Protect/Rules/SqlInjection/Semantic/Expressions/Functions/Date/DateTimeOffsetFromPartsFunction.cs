/*
 * Folds a DATETIMEOFFSETFROMPARTS call with ten numeric constant arguments into a string constant.
 * The string holds the date, an optional fraction and a signed hh:mm offset. The offset arguments
 * are checked first, then DateFunctionsHelper.TryGetFractionalPart builds the fractional suffix,
 * and only then is the DateTime built and the three pieces joined. A rejection or any exception
 * falls back to the base reduction.
 */
using System;
using System.Globalization;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Helpers;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class DateTimeOffsetFromPartsFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "DATETIMEOFFSETFROMPARTS";

        /// <inheritdoc />
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // The ten arguments are read as year, month, day, hour, minute, second, fractions,
            // hour offset, minute offset and precision, so precision comes last, after the two
            // offsets.
            if (parameters.Count == 10)
            {
                try
                {
                    if (// Get the values for the date and time information
                        parameters.TryGetReduced(0, out NumberConstantSqlExpression year)
                        && parameters.TryGetReduced(1, out NumberConstantSqlExpression month)
                        && parameters.TryGetReduced(2, out NumberConstantSqlExpression day)
                        && parameters.TryGetReduced(3, out NumberConstantSqlExpression hour)
                        && parameters.TryGetReduced(4, out NumberConstantSqlExpression minute)
                        && parameters.TryGetReduced(5, out NumberConstantSqlExpression second)
                        && parameters.TryGetReduced(6, out NumberConstantSqlExpression fractions)
                        && parameters.TryGetReduced(7, out NumberConstantSqlExpression hourOffset)
                        && parameters.TryGetReduced(8, out NumberConstantSqlExpression minuteOffset)
                        && parameters.TryGetReduced(9, out NumberConstantSqlExpression precision))
                    {
                        // The hour offset must lie in -14 to 14 inclusive: 14 passes and 15 is
                        // rejected.
                        var hourSetOutOfRange = hourOffset.CoerceToDecimal() < -14
                                                || hourOffset.CoerceToDecimal() > 14;

                        // The two offset parts may not carry opposite signs, so hour 5 with minute
                        // -30 is rejected; a zero in either part never counts as a clash.
                        var mixedSign = (minuteOffset.CoerceToDecimal() < 0
                                         && hourOffset.CoerceToDecimal() > 0)
                                        || (minuteOffset.CoerceToDecimal() > 0
                                            && hourOffset.CoerceToDecimal() < 0);

                        // Minute offsets up to 60 in magnitude pass this check, while 61 or -61 is
                        // rejected.
                        var minuteSetOutOfRange = Math.Abs(minuteOffset.CoerceToDecimal()) > 60
                                                  || Math.Abs(minuteOffset.CoerceToDecimal()) < 0;

                        if (hourSetOutOfRange || mixedSign || minuteSetOutOfRange)
                        {
                            // Silently skip handling, since SQL Server returns a runtime exception
                            // for the exception outlined above. We also want to avoid variable
                            // evaluation errors in the rule
                            return base.Reduce(parameters);
                        }

                        // Create a fractional part, if there is one
                        if (!DateFunctionsHelper.TryGetFractionalPart(
                            (int) fractions.CoerceToDecimal(),
                            (int) precision.CoerceToDecimal(),
                            out string fractionalPart))
                        {
                            // A fraction the helper cannot express stops the reduction before any
                            // string is built.
                            return base.Reduce(parameters);
                        }

                        // Build a string with the time zone offset information
                        string targetOffset = string.Format(
                            "{0}{1}:{2}",
                            hourOffset.CoerceToDecimal() >= 0 ? "+" : "-",
                            ((int) Math.Abs(hourOffset.CoerceToDecimal())).ToString(CultureInfo.InvariantCulture).PadLeft(2, '0'),
                            ((int) Math.Abs(minuteOffset.CoerceToDecimal())).ToString(CultureInfo.InvariantCulture).PadLeft(2, '0'));

                        // Create a date time instance with the information
                        var dateToCompute = new DateTime(
                            (int) year.CoerceToDecimal(),
                            (int) month.CoerceToDecimal(),
                            (int) day.CoerceToDecimal(),
                            (int) hour.CoerceToDecimal(),
                            (int) minute.CoerceToDecimal(),
                            (int) second.CoerceToDecimal());

                        // Format the string according to the parameters we read
                        var formatted = string.Format(
                            "{0}{1} {2}",
                            dateToCompute.ToString("yyyy-MM-dd HH:mm:ss"),
                            fractionalPart,
                            targetOffset);

                        // Unlike the other from-parts reductions, this one sets no inferred data
                        // type. When the suffix is empty, a time of 12:30:45 with offset +05:30
                        // ends the value in "12:30:45 +05:30".
                        return new StringConstantSqlExpression {Value = formatted};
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
