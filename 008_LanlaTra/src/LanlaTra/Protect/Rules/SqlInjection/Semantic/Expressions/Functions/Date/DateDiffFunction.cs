/*
 * Evaluates a DATEDIFF call with a constant date part and two constant date strings into an
 * integer constant. Reduce parses both strings as DateTimeOffset values and passes them to
 * GetDiff. For most parts, GetDiff counts calendar boundaries crossed from start to end rather
 * than elapsed time. Results outside the int range and unsupported parts give an unknown value.
 * Any other argument shape goes to the base reduction.
 */
using System;
using System.Globalization;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Helpers;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class DateDiffFunction : FunctionSqlExpression
    {
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 3)
            {
                if (parameters.TryGetReduced(0, out IdentifierConstantSqlExpression datePartExpression) &&
                    parameters.TryGetReduced(1, out StringConstantSqlExpression startDateExpression) &&
                    DateTimeOffset.TryParse(startDateExpression.Value, out DateTimeOffset startDateValue) &&
                    parameters.TryGetReduced(2, out StringConstantSqlExpression endDateExpression) &&
                    DateTimeOffset.TryParse(endDateExpression.Value, out DateTimeOffset endDateValue))
                {
                    var datePartValue = DateFunctionsHelper.ParseDatePart(datePartExpression.Value);
                    // The end date is passed first, so an end date later than the start gives a
                    // positive count.
                    var result = GetDiff(endDateValue, startDateValue, datePartValue);

                    switch (result)
                    {
                        // Both bounds are exclusive, so exactly int.MaxValue or int.MinValue is
                        // also unknown. The same applies to the long.MinValue that GetDiff returns
                        // for parts it does not handle.
                        case long n when n < int.MaxValue && n > int.MinValue:
                            return new IntegerConstantSqlExpression { Value = result };

                        default:
                            return new UnknownSqlExpression();
                    }
                }
            }

            return base.Reduce(parameters);
        }

        private static long GetDiff(DateTimeOffset endDate, DateTimeOffset startDate, DateFunctionsDatePart datePartValue)
        {
            // Sentinel for unhandled parts; it is rejected by the range check in Reduce.
            var result = long.MinValue;

            // Elapsed span between the two instants; only the Microsecond and Nanosecond cases
            // read this value.
            var diff = endDate - startDate;

            switch (datePartValue)
            {
                case DateFunctionsDatePart.Year:
                    // Only calendar years are compared, so 2019-12-31 to 2020-01-01 counts 1.
                    result = endDate.Year - startDate.Year;
                    break;

                case DateFunctionsDatePart.Quarter:
                    // Months 1-3 map to quarter 1, months 4-6 to quarter 2, and so on, so March to
                    // April of the same year counts 1.
                    var endQ = (long)Math.Ceiling(endDate.Month / 3D);
                    var startQ = (long)Math.Ceiling(startDate.Month / 3D);
                    result = (4 * (endDate.Year - startDate.Year)) + endQ - startQ;
                    break;

                case DateFunctionsDatePart.Month:
                    result = ((endDate.Year - startDate.Year) * 12) + (endDate.Month - startDate.Month);
                    break;

                case DateFunctionsDatePart.DayofYear:
                case DateFunctionsDatePart.Day:
                case DateFunctionsDatePart.WeekDay:
                    // Building DateTime values from the date fields drops the time of day and the
                    // offset, so 23:59 on one day to 00:01 the next counts 1.
                    var endDay = new DateTime(endDate.Year, endDate.Month, endDate.Day);
                    diff = endDay.Subtract(new DateTime(startDate.Year, startDate.Month, startDate.Day));
                    result = (long)diff.TotalDays;
                    break;

                case DateFunctionsDatePart.Week:
                    // eDate begins at the start date and sDate at the end date. Each is moved back
                    // to its own week's Sunday, and the Day diff below subtracts the start's
                    // Sunday from the end's.
                    var eDate = startDate;
                    var sDate = endDate;

                    // The week always starts on Sunday, whatever the current culture.
                    var firstDay = DayOfWeek.Sunday;

                    while (sDate.DayOfWeek != firstDay)
                    {
                        sDate = sDate.AddDays(-1);
                    }

                    while (eDate.DayOfWeek != firstDay)
                    {
                        eDate = eDate.AddDays(-1);
                    }

                    // Two Sundays are always a multiple of seven days apart, so the division is
                    // exact. Saturday 2020-01-04 moves back to 2019-12-29, and Sunday 2020-01-05
                    // stays put, giving 7 / 7 = 1.
                    result = GetDiff(sDate, eDate, DateFunctionsDatePart.Day) / 7;
                    break;

                case DateFunctionsDatePart.Hour:
                    // Truncating both ends to the hour makes 10:59 to 11:01 count 1.
                    var endDateH = new DateTime(endDate.Year, endDate.Month, endDate.Day, endDate.Hour, 0, 0);
                    var startDateH = new DateTime(startDate.Year, startDate.Month, startDate.Day, startDate.Hour, 0, 0);
                    var hourSpan = endDateH.Subtract(startDateH);
                    result = (long)hourSpan.TotalHours;
                    break;

                case DateFunctionsDatePart.Minute:
                    // Same truncation at minute level, so 10:00:59 to 10:01:01 counts 1.
                    var endDateM = new DateTime(endDate.Year, endDate.Month, endDate.Day, endDate.Hour, endDate.Minute, 0);
                    var startDateM = new DateTime(startDate.Year, startDate.Month, startDate.Day, startDate.Hour, startDate.Minute, 0);
                    var timeSpanM = endDateM.Subtract(startDateM);
                    result = (long)timeSpanM.TotalMinutes;
                    break;

                case DateFunctionsDatePart.Second:
                    var endDateS = new DateTime(endDate.Year, endDate.Month, endDate.Day, endDate.Hour, endDate.Minute, endDate.Second);
                    var startDateS = new DateTime(startDate.Year, startDate.Month, startDate.Day, startDate.Hour, startDate.Minute, startDate.Second);
                    var timeSpanS = endDateS.Subtract(startDateS);
                    result = (long)timeSpanS.TotalSeconds;
                    break;

                case DateFunctionsDatePart.Millisecond:
                    // Each end is rebuilt to the second and its milliseconds added back, which
                    // drops sub-millisecond ticks from both.
                    var endDateMs = new DateTime(endDate.Year, endDate.Month, endDate.Day, endDate.Hour, endDate.Minute, endDate.Second);
                    var startDateMs = new DateTime(startDate.Year, startDate.Month, startDate.Day, startDate.Hour, startDate.Minute, startDate.Second);

                    startDateMs = startDateMs.AddMilliseconds(startDate.Millisecond);
                    endDateMs = endDateMs.AddMilliseconds(endDate.Millisecond);

                    var timeSpanMs = endDateMs.Subtract(startDateMs);

                    result = (long)timeSpanMs.TotalMilliseconds;
                    break;

                case DateFunctionsDatePart.Microsecond:
                    var millisecond = GetDiff(endDate, startDate, DateFunctionsDatePart.Millisecond);
                    // A millisecond is 10000 ticks and a microsecond is 10 ticks. With the start
                    // on a whole millisecond and a span of 12345 ticks, this gives 1 * 1000 +
                    // (12345 - 10000) / 10 = 1234.
                    result = (millisecond * 1000) + ((diff.Ticks - (millisecond * 10000)) / 10);
                    break;

                case DateFunctionsDatePart.Nanosecond:
                    // A tick is 100 ns, so any span above about 2.147 seconds exceeds the int
                    // range and Reduce returns unknown.
                    result = diff.Ticks * 100;
                    break;

                default:
                    break;
            }

            return result;
        }

        public override string FunctionName { get; set; } = "DATEDIFF";
    }
}
