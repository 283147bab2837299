/*
 * Folds a DATEDIFF call into an integer constant when it has a date-part identifier and two
 * strings that parse as DateTimeOffset values. Reduce checks and parses the arguments, then
 * GetDiff computes end minus start in the requested unit. Most units are counted by truncating
 * both dates to that unit, so the result counts unit boundaries crossed rather than whole units
 * elapsed. Results outside the int range, and date parts GetDiff does not support, become an
 * UnknownSqlExpression.
 */
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Helpers;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    using System;

    public class DateDiffFunction : FunctionSqlExpression
    {
        /// <inheritdoc />
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 3)
            {
                if (parameters.TryGetReduced(0, out IdentifierConstantSqlExpression dateDiffDatePart))
                {
                    if (parameters.TryGetReduced(1, out StringConstantSqlExpression startDateString))
                    {
                        if (DateTimeOffset.TryParse(startDateString.Value, out DateTimeOffset startDate))
                        {
                            if (parameters.TryGetReduced(2, out StringConstantSqlExpression endDateString))
                            {
                                // Both dates must parse. Parsing uses the current culture and
                                // gives the local offset to strings that carry none.
                                if (DateTimeOffset.TryParse(endDateString.Value, out DateTimeOffset endDate))
                                {
                                    var datePart = DateFunctionsHelper.ParseDatePart(dateDiffDatePart.Value);

                                    // GetDiff takes the end date first, so an end before the start
                                    // gives a negative count.
                                    long diffDate = GetDiff(endDate, startDate, datePart);

                                    // The bounds are exclusive, so int.MinValue and int.MaxValue
                                    // themselves are also rejected. The long.MinValue that GetDiff
                                    // returns for an unsupported date part fails this test too,
                                    // and so becomes unknown.
                                    if (diffDate > int.MinValue && diffDate < int.MaxValue)
                                    {
                                        return new IntegerConstantSqlExpression
                                        {
                                            Value = diffDate
                                        };
                                    }

                                    return new UnknownSqlExpression();
                                }
                            }
                        }
                    }
                }
            }

            return base.Reduce(parameters);
        }

        /// <summary>
        /// Returns end minus start in the given unit, or long.MinValue for parts with no case, such
        /// as TZoffset, IsoWeek and Unknown. The cases up to Millisecond use each date's own
        /// calendar fields and ignore the offsets, while Nanosecond and the remainder in
        /// Microsecond use timeSpan.
        /// </summary>
        private static long GetDiff(DateTimeOffset endDate, DateTimeOffset startDate, DateFunctionsDatePart datePartValue)
        {
            // Subtracting DateTimeOffset values compares the UTC instants, so this span does
            // account for differing offsets.
            var timeSpan = endDate - startDate;
            long diffDate;
            switch (datePartValue)
            {
                case DateFunctionsDatePart.Year:
                    diffDate = endDate.Year - startDate.Year;
                    break;
                case DateFunctionsDatePart.Quarter:
                    var startQuarter = (long)Math.Ceiling(startDate.Month / (double)3);
                    var endQuarter = (long)Math.Ceiling(endDate.Month / (double)3);
                    // Quarters are Ceiling(month / 3). From November 2020 (quarter 4) to February
                    // 2021 (quarter 1) gives 4 * 1 + 1 - 4 = 1.
                    diffDate = 4 * (endDate.Year - startDate.Year) + endQuarter - startQuarter;

                    break;
                case DateFunctionsDatePart.Month:
                    diffDate = ((endDate.Year - startDate.Year) * 12) + (endDate.Month - startDate.Month);
                    break;
                case DateFunctionsDatePart.WeekDay:
                case DateFunctionsDatePart.DayofYear:
                case DateFunctionsDatePart.Day:
                    // Dropping the time of day makes 23:59 to 00:01 the next day count as 1 day.
                    // WeekDay and DayofYear are counted the same way as Day.
                    var endDateDay = new System.DateTime(endDate.Year, endDate.Month, endDate.Day);
                    var timeSpanInDay = endDateDay.Subtract(new System.DateTime(startDate.Year, startDate.Month, startDate.Day));
                    diffDate = (long)timeSpanInDay.TotalDays;
                    break;
                case DateFunctionsDatePart.Week:
                    var startWeekDate = startDate;
                    var endWeekDate = endDate;

                    // The week always starts on Sunday, whatever the current culture.
                    var firstDayOfWeek = DayOfWeek.Sunday;

                    // Each loop steps back at most six days to the Sunday on or before its date,
                    // so the day difference is an exact multiple of 7. For example, Saturday 6
                    // January 2024 to Sunday 7 January 2024 becomes 31 December to 7 January, and
                    // 7 / 7 = 1.
                    while (endWeekDate.DayOfWeek != firstDayOfWeek)
                    {
                        endWeekDate = endWeekDate.AddDays(-1);
                    }

                    while (startWeekDate.DayOfWeek != firstDayOfWeek)
                    {
                        startWeekDate = startWeekDate.AddDays(-1);
                    }

                    // Days have to match
                    diffDate = GetDiff(endWeekDate, startWeekDate, DateFunctionsDatePart.Day) / 7;
                    break;
                case DateFunctionsDatePart.Hour:
                    // Truncating to the hour makes 10:59 to 11:00 count as 1 hour. Minute and
                    // Second below truncate the same way at their own unit.
                    var endDateDate = new System.DateTime(endDate.Year, endDate.Month, endDate.Day, endDate.Hour, 0, 0);

                    var timeSpanInHour = endDateDate.Subtract(new System.DateTime(startDate.Year, startDate.Month, startDate.Day, startDate.Hour, 0, 0));

                    diffDate = (long)timeSpanInHour.TotalHours;
                    break;
                case DateFunctionsDatePart.Minute:
                    var endMinuteDate = new System.DateTime(endDate.Year, endDate.Month, endDate.Day, endDate.Hour, endDate.Minute, 0);

                    var timeSpanInMinute = endMinuteDate.Subtract(new System.DateTime(startDate.Year, startDate.Month, startDate.Day, startDate.Hour, startDate.Minute, 0));

                    diffDate = (long)timeSpanInMinute.TotalMinutes;
                    break;
                case DateFunctionsDatePart.Second:
                    var endSecondDate = new System.DateTime(endDate.Year, endDate.Month, endDate.Day, endDate.Hour, endDate.Minute, endDate.Second);

                    var timeSpanInSecond = endSecondDate.Subtract(new System.DateTime(startDate.Year, startDate.Month, startDate.Day, startDate.Hour, startDate.Minute, startDate.Second));

                    diffDate = (long)timeSpanInSecond.TotalSeconds;
                    break;
                case DateFunctionsDatePart.Millisecond:
                    // Rebuilding from the whole second and adding the Millisecond field drops any
                    // ticks below a millisecond, so the result is a whole count of milliseconds.
                    var endMillisecondDate = new System.DateTime(endDate.Year, endDate.Month, endDate.Day, endDate.Hour, endDate.Minute, endDate.Second);
                    TimeSpan timeSpanInMillisecond;
                    {
                        var endMillisecondParts = endMillisecondDate.AddMilliseconds(endDate.Millisecond);
                        var startMillisecondDate =
                            new System.DateTime(
                                startDate.Year,
                                startDate.Month,
                                startDate.Day,
                                startDate.Hour,
                                startDate.Minute,
                                startDate.Second)
                                .AddMilliseconds(
                                    startDate.Millisecond);

                        timeSpanInMillisecond = endMillisecondParts.Subtract(startMillisecondDate);
                    }

                    diffDate = (long)timeSpanInMillisecond.TotalMilliseconds;
                    break;
                case DateFunctionsDatePart.Microsecond:
                    var milliseconds = GetDiff(endDate, startDate, DateFunctionsDatePart.Millisecond);
                    // The millisecond count is turned back into ticks and subtracted from the full
                    // span, and the leftover ticks divided by 10 give microseconds. For example, a
                    // span of 12345 ticks with 1 millisecond leaves 2345 ticks, which give 234, so
                    // the result is 1000 + 234 = 1234.
                    var leftoverDateTimeOffset = timeSpan.Ticks - (milliseconds * TimeSpan.TicksPerMillisecond);
                    var leftovers = leftoverDateTimeOffset / 10L;

                    diffDate = (milliseconds * 1000L) + leftovers;
                    break;
                case DateFunctionsDatePart.Nanosecond:
                    var timeSpanInNano = timeSpan.Ticks;
                    // One tick is 100 nanoseconds, so a span of 3 ticks gives 300.
                    diffDate = timeSpanInNano * 100L;
                    break;
                default:
                    return long.MinValue;
            }

            return diffDate;
        }

        /// <inheritdoc />
        public override string FunctionName { get; set; } = "DATEDIFF";
    }
}
