/*
 * Folds a DATEDIFF call into an integer constant counting part boundaries, when its arguments
 * reduce to a date-part identifier and two parseable date strings. Reduce validates the arguments
 * in order and hands the parsed end and start to CalculateDateDiff. That method switches on the
 * part and, for weeks and microseconds, calls itself with a finer part. Results at or beyond the
 * int limits become an unknown expression, including the long.MinValue returned for an
 * unrecognised part. Anything that fails validation goes to the base reduction.
 */
using System;
using System.Globalization;
using DalteNo.Wrappers;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Helpers;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class DateDiffFunction : FunctionSqlExpression
    {
        private string _functionName = "DATEDIFF";

        public override string FunctionName
        {
            get { return _functionName; }
            set { _functionName = value; }
        }

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 3)
            {
                IdentifierConstantSqlExpression datePart;
                if (parameters.TryGetReduced<IdentifierConstantSqlExpression>(0, out datePart))
                {
                    StringConstantSqlExpression start;
                    if (parameters.TryGetReduced<StringConstantSqlExpression>(1, out start))
                    {
                        DateTimeOffset startAt;
                        if (DateTimeOffset.TryParse(start.Value, out startAt))
                        {
                            StringConstantSqlExpression end;
                            if (parameters.TryGetReduced<StringConstantSqlExpression>(2, out end))
                            {
                                DateTimeOffset endAt;
                                if (DateTimeOffset.TryParse(end.Value, out endAt))
                                {
                                    DateFunctionsDatePart part = DateFunctionsHelper.ParseDatePart(datePart.Value);
                                    // The end is passed first and the start second, so a start
                                    // later than the end gives a negative count.
                                    long diff = CalculateDateDiff(endAt, startAt, part);
                                    // Both bounds are excluded, so exactly int.MaxValue or
                                    // int.MinValue is also treated as unknown; long.MinValue from
                                    // an unrecognised part is caught by the lower bound.
                                    if (diff >= int.MaxValue || diff <= int.MinValue) {
                                        return new UnknownSqlExpression();
                                    }
                                    
                                    return new IntegerConstantSqlExpression() { Value = diff };
                                }
                            }
                        }
                    }
                }
            }

            return base.Reduce(parameters);
        }
        
        /// <summary>
        /// Counts boundaries crossed rather than whole units elapsed. Most cases compare calendar
        /// fields read from each value's own local time, so a day count only looks at year, month
        /// and day.
        /// </summary>
        private static long CalculateDateDiff(DateTimeOffset end, DateTimeOffset start,
            DateFunctionsDatePart part)
        {
            // Stays long.MinValue when no case matches, which Reduce then turns into an unknown
            // expression.
            long diff = long.MinValue;
            switch (part)
            {
                case DateFunctionsDatePart.Year:
                    // Only the year fields matter, so the last day of one year and the first day
                    // of the next differ by 1.
                    diff = end.Year - start.Year;
                    break;

                case DateFunctionsDatePart.Quarter:
                    // Quarter number from month: month 5 gives ceil(1.67) = 2. From month 11 of
                    // one year to month 2 of the next, 4*1 + 1 - 4 = 1.
                    long startQuarter = (long)Math.Ceiling((float)start.Month / 3.0);
                    long endQuarter = (long)Math.Ceiling((float)end.Month / 3.0);

                    diff = (4 * (end.Year - start.Year)) + endQuarter - startQuarter;

                    break;

                case DateFunctionsDatePart.Month:
                    diff = ((end.Year - start.Year) * 12) + (end.Month - start.Month);
                    break;

                case DateFunctionsDatePart.DayofYear:
                case DateFunctionsDatePart.Day:
                case DateFunctionsDatePart.WeekDay:
                    // Times are dropped before subtracting, so 23:59 to 00:01 the next day counts
                    // as 1 day.
                    DateTime startDate = new DateTime(start.Year, start.Month, start.Day);
                    TimeSpan dayDiff = new DateTime(end.Year, end.Month, end.Day).Subtract(startDate);
                    diff = (long)dayDiff.TotalDays;
                    break;

                case DateFunctionsDatePart.Week:
                    // Ensure the dates always begin with the configured first day of the week
                    DateTimeOffset startDateA = start;
                    DateTimeOffset endDateB = end;

                    // The week always starts on Sunday, whatever the current culture.
                    DayOfWeek weekStart = DayOfWeek.Sunday;
                    // Steps each date back to the Sunday on or before it, at most six steps, so
                    // the week count becomes a day count between two Sundays divided by 7. A
                    // Saturday and the following Sunday roll back to Sundays 7 days apart, giving
                    // 1.
                    while (endDateB.DayOfWeek != weekStart)
                    {
                        endDateB = endDateB.AddDays(-1);
                    }

                    while (startDateA.DayOfWeek != weekStart)
                    {
                        startDateA = startDateA.AddDays(-1);
                    }
                    
                    diff = CalculateDateDiff(endDateB, startDateA, DateFunctionsDatePart.Day) / 7;
                    break;

                case DateFunctionsDatePart.Hour:
                    // Minutes and seconds are zeroed, so 10:59 to 11:00 counts as 1 hour; the
                    // minute and second cases do the same with finer fields.
                    startDate = new DateTime(start.Year, start.Month, start.Day, start.Hour, 0, 0);
                    TimeSpan hourDiff = new DateTime(end.Year, end.Month, end.Day, end.Hour, 0, 0).Subtract(startDate);
                    diff = (long)hourDiff.TotalHours;
                    break;

                case DateFunctionsDatePart.Minute:
                    startDate = new DateTime(start.Year, start.Month, start.Day, start.Hour, start.Minute, 0);
                    TimeSpan minuteDiff = new DateTime(end.Year, end.Month, end.Day, end.Hour, end.Minute, 0).Subtract(startDate);
                    diff = (long)minuteDiff.TotalMinutes;
                    break;

                case DateFunctionsDatePart.Second:
                    startDate = new DateTime(start.Year, start.Month, start.Day, start.Hour, start.Minute, start.Second);
                    TimeSpan secondDiff = new DateTime(end.Year, end.Month, end.Day, end.Hour, end.Minute, end.Second).Subtract(startDate);
                    diff = (long)secondDiff.TotalSeconds;
                    break;

                case DateFunctionsDatePart.Millisecond:
                    // The milliseconds are added back after rebuilding from fields, which keeps
                    // the offset out of the difference and drops ticks below one millisecond.
                    DateTime startDateTimeA = new DateTime(start.Year, start.Month, start.Day, start.Hour, start.Minute, start.Second);
                    startDateTimeA = startDateTimeA.AddMilliseconds(start.Millisecond);
                    DateTime endDateTimeB = new DateTime(end.Year, end.Month, end.Day, end.Hour, end.Minute, end.Second);
                    endDateTimeB = endDateTimeB.AddMilliseconds(end.Millisecond);                    
                    TimeSpan milliDiff = endDateTimeB.Subtract(startDateTimeA);
                    diff = (long)milliDiff.TotalMilliseconds;
                    break;

                case DateFunctionsDatePart.Microsecond:
                    // Combines the field-based millisecond count with the leftover ticks from the
                    // full DateTimeOffset difference. With start millisecond 0, end millisecond 1
                    // and 15000 ticks apart, the result is 1*1000 + (15000 - 10000)/10 = 1500.
                    long ms = CalculateDateDiff(end, start, DateFunctionsDatePart.Millisecond);
                    TimeSpan microDiff = end.Subtract(start);
                    diff = (ms * (long)1000) + ((microDiff.Ticks - (ms * (long)10000)) / (long)10);
                    break;

                case DateFunctionsDatePart.Nanosecond:
                    // DateTimeOffset subtraction compares UTC instants rather than local fields;
                    // each tick is 100 nanoseconds, so 3 ticks give 300.
                    TimeSpan nanoDiff = end.Subtract(start);
                    diff = nanoDiff.Ticks * 100;
                    break;

                default:
                    break;
            }

            return diff;
        }
    }
}
