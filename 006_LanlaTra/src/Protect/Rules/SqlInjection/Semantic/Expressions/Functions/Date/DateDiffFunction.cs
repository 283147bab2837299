/*
 * Folds a DATEDIFF(datepart, startdate, enddate) call whose dates are parseable string constants
 * into an integer constant counting datepart boundaries between them. GetDiff does the arithmetic
 * per part and calls itself for the week and microsecond results. Parts down to the millisecond
 * compare calendar and clock components only, so offsets and smaller units are dropped, while the
 * nanosecond result and the sub-millisecond share of the microsecond result come from the instant
 * difference. Results at or past the int bounds and unhandled parts give an UnknownSqlExpression;
 * argument shapes it can't match go to the base reduction.
 */
using System;
using System.Globalization;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Helpers;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class DateDiffFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; }  = "DATEDIFF";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // The start date is parsed before the end argument is read, and failure at any step
            // sends the call to the base reduction.
            if (parameters.Count == 3 &&
                parameters.TryGetReduced(0, out IdentifierConstantSqlExpression datePartParameter) &&
                parameters.TryGetReduced(1, out StringConstantSqlExpression argument1) &&
                DateTimeOffset.TryParse(argument1.Value, out var startDate) &&
                parameters.TryGetReduced(2, out StringConstantSqlExpression argument2) &&
                DateTimeOffset.TryParse(argument2.Value, out var endDate))
            {
                var datePart = DateFunctionsHelper.ParseDatePart(datePartParameter.Value);

                // GetDiff takes the end first, so a later end date gives a positive count.
                var difference = GetDiff(endDate, startDate, datePart);

                // Both bounds themselves are excluded, and long.MinValue, GetDiff's result for an
                // unhandled part, always lands here.
                if (difference >= int.MaxValue || difference <= int.MinValue)
                {
                    return new UnknownSqlExpression();
                }

                return new IntegerConstantSqlExpression {Value = difference};
            }

            return base.Reduce(parameters);
        }

        /// <summary>
        /// Returns endDate minus startDate counted in boundaries of the given part, or
        /// long.MinValue for a part it does not handle.
        /// </summary>
        private static long GetDiff(DateTimeOffset endDate, DateTimeOffset startDate, DateFunctionsDatePart datePartValue)
        {
            var numberOfDatePartDiff = long.MinValue;

            // This calculation may fail or return an incorrect value if date value overflows the range of TimeSpan values
            var diffDateSpan = endDate - startDate;
            switch (datePartValue)
            {
                case DateFunctionsDatePart.Year:
                    // Only year numbers are compared, so 2020-12-31 to 2021-01-01 gives 1.
                    numberOfDatePartDiff = endDate.Year - startDate.Year;
                    break;
                case DateFunctionsDatePart.Quarter:
                    // Each month maps to its quarter 1 to 4 by ceiling: March gives 1 and April
                    // gives 2, so March to April of one year is 1 quarter.
                    long startFrac = (long)Math.Ceiling((double)startDate.Month / 3);
                    long endFrac = (long)Math.Ceiling((double)endDate.Month / 3);

                    numberOfDatePartDiff = 4 * (endDate.Year - startDate.Year) + endFrac - startFrac;
                    break;
                case DateFunctionsDatePart.Month:
                    // For example, 2020-11 to 2021-02 is 12 + (2 - 11) = 3.
                    numberOfDatePartDiff = ((endDate.Year - startDate.Year) * 12) + (endDate.Month - startDate.Month);
                    break;
                case DateFunctionsDatePart.DayofYear:
                case DateFunctionsDatePart.Day:
                case DateFunctionsDatePart.WeekDay:
                    // Times and offsets are dropped before subtracting, so 23:59 to 00:01 the next
                    // day counts 1 day.
                    var onlyDatesDiff = new DateTime(endDate.Year, endDate.Month, endDate.Day)
                                            .Subtract(new DateTime(startDate.Year, startDate.Month, startDate.Day));
                    numberOfDatePartDiff = (long)onlyDatesDiff.TotalDays;
                    break;
                case DateFunctionsDatePart.Week:
                    // Week boundaries always start on Sunday, whatever the current culture.
                    var firstDayOfWeek = DayOfWeek.Sunday;
                    // Each date moves back to the Sunday on or before it, at most six steps:
                    // Saturday 2021-01-02 becomes Sunday 2020-12-27, Sunday 2021-01-03 stays, and
                    // the 7 days between give 1 week.
                    DateTimeOffset adjustedStartDate = startDate;
                    DateTimeOffset adjustedEndDate = endDate;

                    // Adjust inputs to compute differences in first day of week bounds
                    while (adjustedStartDate.DayOfWeek != firstDayOfWeek)
                    {
                        adjustedStartDate = adjustedStartDate.AddDays(-1);
                    }

                    while (adjustedEndDate.DayOfWeek != firstDayOfWeek)
                    {
                        adjustedEndDate = adjustedEndDate.AddDays(-1);
                    }

                    // Both adjusted dates are Sundays and the day count ignores time, so the
                    // result divides evenly by 7.
                    var onlyWeeksDiff = GetDiff(adjustedEndDate, adjustedStartDate, DateFunctionsDatePart.Day);
                    numberOfDatePartDiff = onlyWeeksDiff / 7;
                    break;
                case DateFunctionsDatePart.Hour:
                    // Minutes and below are dropped, so 10:59 to 11:00 counts 1 hour; the minute
                    // and second cases truncate the same way at their own unit.
                    var onlyHoursDiff = new DateTime(endDate.Year, endDate.Month, endDate.Day, endDate.Hour, 0, 0)
                                            .Subtract(new DateTime(startDate.Year, startDate.Month, startDate.Day, startDate.Hour, 0, 0));
                    numberOfDatePartDiff = (long)onlyHoursDiff.TotalHours;
                    break;
                case DateFunctionsDatePart.Minute:
                    var onlyMinutesDiff = new DateTime(endDate.Year, endDate.Month, endDate.Day, endDate.Hour, endDate.Minute, 0)
                                            .Subtract(new DateTime(startDate.Year, startDate.Month, startDate.Day, startDate.Hour, startDate.Minute, 0));
                    numberOfDatePartDiff = (long)onlyMinutesDiff.TotalMinutes;
                    break;
                case DateFunctionsDatePart.Second:
                    var onlySecondsDiff = new DateTime(endDate.Year, endDate.Month, endDate.Day, endDate.Hour, endDate.Minute, endDate.Second)
                                            .Subtract(new DateTime(startDate.Year, startDate.Month, startDate.Day, startDate.Hour, startDate.Minute, startDate.Second));
                    numberOfDatePartDiff = (long)onlySecondsDiff.TotalSeconds;
                    break;
                case DateFunctionsDatePart.Millisecond:
                    // Rebuilt from components plus Millisecond, which drops sub-millisecond ticks
                    // and the offset.
                    var onlyToMillisecondsEndDate = new DateTime(endDate.Year, endDate.Month, endDate.Day, endDate.Hour, endDate.Minute, endDate.Second);
                    onlyToMillisecondsEndDate = onlyToMillisecondsEndDate.AddMilliseconds(endDate.Millisecond);

                    var onlyToMillisecondsStartDate = new DateTime(startDate.Year, startDate.Month, startDate.Day, startDate.Hour, startDate.Minute, startDate.Second);
                    onlyToMillisecondsStartDate = onlyToMillisecondsStartDate.AddMilliseconds(startDate.Millisecond);

                    numberOfDatePartDiff = (long)onlyToMillisecondsEndDate.Subtract(onlyToMillisecondsStartDate).TotalMilliseconds;
                    break;
                case DateFunctionsDatePart.Microsecond:
                    // Microsecond output is limited to -2,147,483,647 through 2,147,483,647.
                    long millisecondsDiff= GetDiff(endDate, startDate, DateFunctionsDatePart.Millisecond);
                    // Whole milliseconds from the component difference, plus the leftover ticks of
                    // the instant difference at 10 ticks per microsecond: a 15,000-tick gap from
                    // .000 to .001 gives 1000 + (15000 - 10000) / 10 = 1500.
                    numberOfDatePartDiff = (millisecondsDiff*1000) + ((diffDateSpan.Ticks - (millisecondsDiff * TimeSpan.TicksPerMillisecond)) / 10);
                    break;
                case DateFunctionsDatePart.Nanosecond:
                    // Nanosecond output is limited to -2,147,483,648 through 2,147,483,647, equivalent to about 2.1 seconds.
                    numberOfDatePartDiff = diffDateSpan.Ticks * 100;
                    break;
                default:
                    // Leaves long.MinValue so Reduce returns Unknown.
                    break;
            }

            return numberOfDatePartDiff;
        }
    }
}
