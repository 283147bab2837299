/*
 * Folds a DATETIMEOFFSETFROMPARTS call with ten numeric constant arguments into a string constant:
 * the date-time, the fraction text, a space, then a signed offset. The time-zone arguments are
 * screened first, then the fraction helper must succeed, then a DateTime is built from the first
 * six parts and the offset is formatted by hand. Any rejected check, failed lookup or thrown
 * exception ends in the base reduction.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using System;
using System.Globalization;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Helpers;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class DateTimeOffsetFromPartsFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "DATETIMEOFFSETFROMPARTS";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // Ten arguments are required: seven date-time parts, the hour and minute offsets, and
            // the precision last at index 9.
            if (parameters.Count != 10) return base.Reduce(parameters);

            try
            {
                if (
                    parameters.TryGetReduced<NumberConstantSqlExpression>(0, out var yearArgument) &&
                    parameters.TryGetReduced<NumberConstantSqlExpression>(1, out var monthArgument) &&
                    parameters.TryGetReduced<NumberConstantSqlExpression>(2, out var dayArgument) &&
                    parameters.TryGetReduced<NumberConstantSqlExpression>(3, out var hourArgument) &&
                    parameters.TryGetReduced<NumberConstantSqlExpression>(4, out var minuteArgument) &&
                    parameters.TryGetReduced<NumberConstantSqlExpression>(5, out var secondArgument) &&
                    parameters.TryGetReduced<NumberConstantSqlExpression>(6, out var fractionArgument) &&
                    parameters.TryGetReduced<NumberConstantSqlExpression>(7, out var timeZoneHourOffsetArgument) &&
                    parameters.TryGetReduced<NumberConstantSqlExpression>(8, out var timeZoneMinuteOffsetArgument) &&
                    parameters.TryGetReduced<NumberConstantSqlExpression>(9, out var precisionArgument)
                )
                {
                    // Hour offsets outside -14 to 14 are rejected, and 14 itself still passes.
                    var timeZoneHoursOutOfBounds = timeZoneHourOffsetArgument.CoerceToDecimal() < -14 || timeZoneHourOffsetArgument.CoerceToDecimal() > 14;

                    // A positive hour with a negative minute, or the reverse, is rejected, so 5
                    // and -30 fall back while -5 and -30 pass; a zero on either side passes.
                    var bothTimeZonesContainsDifferentSignValues =
                        timeZoneMinuteOffsetArgument.CoerceToDecimal() < 0 && timeZoneHourOffsetArgument.CoerceToDecimal() > 0 ||
                        timeZoneMinuteOffsetArgument.CoerceToDecimal() > 0 && timeZoneHourOffsetArgument.CoerceToDecimal() < 0;

                    // The minute limit compares the absolute value, so -45 and 45 both pass and 61
                    // fails.
                    var timeZoneMinuteOutOfBounds = Math.Abs(timeZoneMinuteOffsetArgument.CoerceToDecimal()) > 60 || Math.Abs(timeZoneMinuteOffsetArgument.CoerceToDecimal()) < 0;

                    if (timeZoneHoursOutOfBounds || bothTimeZonesContainsDifferentSignValues || timeZoneMinuteOutOfBounds)
                    {
                        return base.Reduce(parameters);
                    }

                    // When the helper reports failure, control skips to the final base reduction
                    // instead of producing a value without a fraction.
                    if (DateFunctionsHelper.TryGetFractionalPart((int) fractionArgument.CoerceToDecimal(), (int) precisionArgument.CoerceToDecimal(), out var millisecondString))
                    {
                        // Impossible parts make this constructor throw, and the catch below turns
                        // that into the fallback.
                        var date = new DateTime(
                            (int) yearArgument.CoerceToDecimal(),
                            (int) monthArgument.CoerceToDecimal(),
                            (int) dayArgument.CoerceToDecimal(),
                            (int) hourArgument.CoerceToDecimal(),
                            (int) minuteArgument.CoerceToDecimal(),
                            (int) secondArgument.CoerceToDecimal()
                        );

                        // The sign comes from the hour, and both parts are printed as absolute
                        // values padded to two digits, so -5 and -30 give -05:30 and 14 and 0 give
                        // +14:00.
                        var timeZone = $"{(timeZoneHourOffsetArgument.CoerceToDecimal() >= 0 ? "+" : "-")}{((int) Math.Abs(timeZoneHourOffsetArgument.CoerceToDecimal())).ToString(CultureInfo.InvariantCulture).PadLeft(2, '0')}:{((int) Math.Abs(timeZoneMinuteOffsetArgument.CoerceToDecimal())).ToString(CultureInfo.InvariantCulture).PadLeft(2, '0')}";

                        // For 2021, 6, 1, 12, 0, 0 with offsets -5 and -30, the value reads
                        // 2021-06-01 12:00:00, then the helper's fraction text, a space and
                        // -05:30.
                        return new Constants.StringConstantSqlExpression
                        {
                            Value = $"{date.ToString("yyyy-MM-dd HH:mm:ss")}{millisecondString} {timeZone}"
                        };
                    }
                }
            }
            catch
            {
                // We don't really care why this wasn't a date, so we catch it all!
            }

            return base.Reduce(parameters);
        }
    }
}
