/*
 * Folds a two-argument DATEPART call with constant arguments into one integer constant, mirroring
 * the DATENAME folding but returning numbers for every date part. Argument 0 must reduce to an
 * identifier that DateFunctionsHelper.ParseDatePart maps to a date part, and argument 1 must
 * reduce to a string that DateTimeOffset.TryParse accepts. The date part then picks which
 * component of the parsed value becomes the constant. Calls that do not match this shape, and
 * strings that do not parse, fall back to the base class reduction.
 */
using System;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Helpers;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class DatePartFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "DATEPART";
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // Only the two-argument form is folded; other counts go straight to base.Reduce.
            if (parameters.Count == 2)
            {
                // Both checks must succeed; if the first argument is not an identifier constant,
                // the second is not inspected, because && stops early.
                if (parameters.TryGetReduced(
                            0, out IdentifierConstantSqlExpression identifier)
                        && parameters.TryGetReduced(
                            1, out StringConstantSqlExpression text))
                {
                    if (DateTimeOffset.TryParse(text.Value, out DateTimeOffset dateTimeOffset))
                    {
                        switch (DateFunctionsHelper.ParseDatePart(identifier.Value))
                        {
                            // An unrecognised date part returns an UnknownSqlExpression rather
                            // than the base reduction.
                            case DateFunctionsDatePart.Unknown:
                                return new UnknownSqlExpression();
                            case DateFunctionsDatePart.Year:
                                return new IntegerConstantSqlExpression()
                                {
                                    Value = dateTimeOffset.Year
                                };
                            // Months map to quarters by integer division: (1+2)/3 = 1, (6+2)/3 =
                            // 2, and (12+2)/3 = 4.
                            case DateFunctionsDatePart.Quarter:
                                return new IntegerConstantSqlExpression()
                                {
                                    Value = (dateTimeOffset.Month + 2) / 3
                                };
                            // Unlike DATENAME, the month is the number 1 to 12 rather than its
                            // name.
                            case DateFunctionsDatePart.Month:
                                return new IntegerConstantSqlExpression()
                                {
                                    Value = dateTimeOffset.Month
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
                            // DayOfWeek counts Sunday as 0, so adding 1 gives Sunday 1 through
                            // Saturday 7; for example, a Wednesday (3) becomes 4.
                            case DateFunctionsDatePart.WeekDay:
                                return new IntegerConstantSqlExpression()
                                {
                                    Value = (Int32)dateTimeOffset.DayOfWeek + 1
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
                            // Formats the whole sub-second fraction to six digits, so .1234567
                            // seconds gives 123456.
                            case DateFunctionsDatePart.Microsecond:
                                return new IntegerConstantSqlExpression()
                                {
                                    Value = Convert.ToInt64(dateTimeOffset.ToString("ffffff"))
                                };
                            // Seven fractional digits are 100-nanosecond ticks, hence the factor
                            // of 100: .1234567 seconds gives 123456700.
                            case DateFunctionsDatePart.Nanosecond:
                                return new IntegerConstantSqlExpression()
                                {
                                    Value = Convert.ToInt64(dateTimeOffset.ToString("fffffff")) * 100
                                };
                            // The offset becomes signed minutes; TimeSpan gives Hours and Minutes
                            // the same sign, so +05:30 yields 330 and -03:30 yields -3*60 + -30 =
                            // -210.
                            case DateFunctionsDatePart.TZoffset:
                                return new IntegerConstantSqlExpression()
                                {
                                    Value = dateTimeOffset.Offset.Hours * 60 + dateTimeOffset.Offset.Minutes
                                };
                            case DateFunctionsDatePart.IsoWeek:
                                return new IntegerConstantSqlExpression()
                                {
                                    Value = DateFunctionsHelper.GetIsoWeekNumberForDate(dateTimeOffset)
                                };
                        }
                    }
                }
            }
            // Reached for a wrong argument count, non-constant arguments, an unparseable date, or
            // a date part outside the listed cases.
            return base.Reduce(parameters);
        }
    }
}
