/*
 * Folds a two-argument DATENAME call with constant arguments into one constant, so later analysis
 * sees the computed value instead of the call. The first argument must reduce to an identifier
 * that DateFunctionsHelper.ParseDatePart maps to a date part, and the second to a string that
 * DateTimeOffset can parse. The date part then picks which component of the parsed value is
 * returned. Month, weekday and timezone offset come back as strings, and the other parts as
 * integers.
 */
using System;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Helpers;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class DateNameFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "DATENAME";
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // Any other argument count, including zero, skips folding entirely.
            if (parameters.Count == 2)
            {
                if (parameters.TryGetReduced(
                            0, out IdentifierConstantSqlExpression identifier)
                        && parameters.TryGetReduced(
                            1, out StringConstantSqlExpression text))
                {
                    // A date string that fails to parse under the current culture also skips
                    // folding; the parsed value keeps its own offset, which the TZoffset case
                    // reads.
                    if (DateTimeOffset.TryParse(text.Value, out DateTimeOffset dateTimeOffset))
                    {
                        switch (DateFunctionsHelper.ParseDatePart(identifier.Value))
                        {
                            // An unrecognised date part returns an UnknownSqlExpression instead of
                            // falling through to base.Reduce.
                            case DateFunctionsDatePart.Unknown:
                                return new UnknownSqlExpression();
                            case DateFunctionsDatePart.Year:
                                return new IntegerConstantSqlExpression()
                                {
                                    Value = dateTimeOffset.Year
                                };
                            // Integer division maps months to quarters: January gives (1+2)/3 = 1,
                            // May gives 7/3 = 2, and December gives 14/3 = 4.
                            case DateFunctionsDatePart.Quarter:
                                return new IntegerConstantSqlExpression()
                                {
                                    Value = (dateTimeOffset.Month + 2) / 3
                                };
                            // The full month name is formatted with the current culture, so its
                            // text depends on the culture the process runs under.
                            case DateFunctionsDatePart.Month:
                                return new StringConstantSqlExpression()
                                {
                                    Value = dateTimeOffset.ToString("MMMM")
                                };
                            case DateFunctionsDatePart.DayofYear:
                                return new IntegerConstantSqlExpression()
                                {
                                    Value = dateTimeOffset.DayOfYear
                                };
                            case DateFunctionsDatePart.Day:
                                return new IntegerConstantSqlExpression()
                                {
                                    Value = dateTimeOffset.Day
                                };
                            case DateFunctionsDatePart.Week:
                                return new IntegerConstantSqlExpression()
                                {
                                    Value = DateFunctionsHelper.GetWeekNumberForDate(dateTimeOffset)
                                };
                            // Uses the DayOfWeek enum name, such as Monday, which does not follow
                            // the current culture, unlike the Month case.
                            case DateFunctionsDatePart.WeekDay:
                                return new StringConstantSqlExpression()
                                {
                                    Value = dateTimeOffset.DayOfWeek.ToString()
                                };
                            case DateFunctionsDatePart.Hour:
                                return new IntegerConstantSqlExpression()
                                {
                                    Value = dateTimeOffset.Hour
                                };
                            case DateFunctionsDatePart.Minute:
                                return new IntegerConstantSqlExpression()
                                {
                                    Value = dateTimeOffset.Minute
                                };
                            case DateFunctionsDatePart.Second:
                                return new IntegerConstantSqlExpression()
                                {
                                    Value = dateTimeOffset.Second
                                };
                            case DateFunctionsDatePart.Millisecond:
                                return new IntegerConstantSqlExpression()
                                {
                                    Value = dateTimeOffset.Millisecond
                                };
                            // The six-digit fraction format takes the whole sub-second part, not
                            // just the microseconds past the last millisecond: a time ending in
                            // .1234567 seconds gives the text 123456, which converts to 123456.
                            case DateFunctionsDatePart.Microsecond:
                                return new IntegerConstantSqlExpression()
                                {
                                    Value = Convert.ToInt64(dateTimeOffset.ToString("ffffff"))
                                };
                            // Seven fractional digits are the 100-nanosecond ticks, so multiplying
                            // by 100 gives nanoseconds: .1234567 seconds becomes 1234567 * 100 =
                            // 123456700.
                            case DateFunctionsDatePart.Nanosecond:
                                return new IntegerConstantSqlExpression()
                                {
                                    Value = Convert.ToInt64(dateTimeOffset.ToString("fffffff")) * 100
                                };
                            // Returns the offset as text built by the helper, whereas DATEPART
                            // returns the same offset as a count of minutes.
                            case DateFunctionsDatePart.TZoffset:
                                return new StringConstantSqlExpression()
                                {
                                    Value = DateFunctionsHelper.GetTzOffsetForDate(dateTimeOffset)
                                };
                            case DateFunctionsDatePart.IsoWeek:
                                return new IntegerConstantSqlExpression()
                                {
                                    Value = DateFunctionsHelper.GetIsoWeekNumberForDate(
                                        dateTimeOffset)
                                };
                        }
                    }
                }
            }
            // Reached when the argument count, the argument types or the date string rule out
            // folding, or when the parsed date part matches none of the listed cases.
            return base.Reduce(parameters);
        }
    }
}
