/*
 * Folds a DATEPART call into an integer constant when its first argument reduces to an identifier
 * naming a date part and its second to a string that parses as a DateTimeOffset. It follows the
 * same path as DATENAME, but every case yields a number. The month comes back as 1 to 12, the
 * weekday as a Sunday-based index and the time-zone offset in minutes. Unrecognised date parts
 * give an UnknownSqlExpression, and calls of any other shape go to the base reduction.
 */
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Helpers;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    using System;

    public class DatePartFunction : FunctionSqlExpression
    {
        /// <inheritdoc />
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // Only the two-argument form, with a bare identifier first and a string second, is
            // evaluated.
            if (parameters.Count == 2)
            {
                if (parameters.TryGetReduced(0, out IdentifierConstantSqlExpression datePart))
                {
                    if (parameters.TryGetReduced(1, out StringConstantSqlExpression dateTimeString))
                    {
                        // Parsing uses the current culture, and a string with no explicit offset
                        // takes the local offset. This affects both the date components and the
                        // TZoffset case below.
                        if (DateTimeOffset.TryParse(dateTimeString.Value, out DateTimeOffset dateTimeOffset))
                        {
                            // DateFunctionsHelper maps the identifier text to a
                            // DateFunctionsDatePart, the same mapping that DATENAME and DATEDIFF
                            // use.
                            var datePartValue = DateFunctionsHelper.ParseDatePart(datePart.Value);

                            switch (datePartValue)
                            {
                                case DateFunctionsDatePart.Year:
                                    return new IntegerConstantSqlExpression
                                    {
                                        Value = dateTimeOffset.Year
                                    };
                                // Integer division gives the quarter: August is (8 + 2) / 3 = 3.
                                case DateFunctionsDatePart.Quarter:
                                    return new IntegerConstantSqlExpression
                                    {
                                        Value = (dateTimeOffset.Month + 2) / 3
                                    };
                                case DateFunctionsDatePart.Month:
                                    return new IntegerConstantSqlExpression
                                    {
                                        Value = dateTimeOffset.Month
                                    };
                                case DateFunctionsDatePart.DayofYear:
                                    return new IntegerConstantSqlExpression
                                    {
                                        Value = dateTimeOffset.DayOfYear
                                    };
                                case DateFunctionsDatePart.Day:
                                    return new IntegerConstantSqlExpression
                                    {
                                        Value = dateTimeOffset.Day
                                    };
                                case DateFunctionsDatePart.Week:
                                    return new IntegerConstantSqlExpression
                                    {
                                        Value = DateFunctionsHelper.GetWeekNumberForDate(dateTimeOffset)
                                    };
                                case DateFunctionsDatePart.WeekDay:
                                    // DayOfWeek numbers Sunday as 0, so adding one gives Sunday =
                                    // 1 through Saturday = 7. This does not depend on the current
                                    // culture's first day of the week.
                                    return new IntegerConstantSqlExpression
                                    {
                                        Value = (int)dateTimeOffset.DayOfWeek + 1
                                    };
                                case DateFunctionsDatePart.Hour:
                                    return new IntegerConstantSqlExpression
                                    {
                                        Value = dateTimeOffset.Hour
                                    };
                                case DateFunctionsDatePart.Minute:
                                    return new IntegerConstantSqlExpression
                                    {
                                        Value = dateTimeOffset.Minute
                                    };
                                case DateFunctionsDatePart.Second:
                                    return new IntegerConstantSqlExpression
                                    {
                                        Value = dateTimeOffset.Second
                                    };
                                case DateFunctionsDatePart.Millisecond:
                                    return new IntegerConstantSqlExpression
                                    {
                                        Value = dateTimeOffset.Millisecond
                                    };
                                case DateFunctionsDatePart.Microsecond:
                                    // Takes the first six fraction digits, truncated: a fraction
                                    // of .0004567 gives "000456", which converts to 456.
                                    return new IntegerConstantSqlExpression
                                    {
                                        Value = Convert.ToInt64(dateTimeOffset.ToString("ffffff"))
                                    };
                                case DateFunctionsDatePart.Nanosecond:
                                    // All seven fraction digits are 100-nanosecond ticks, so
                                    // multiplying by 100 gives nanoseconds; for example, 4567
                                    // ticks become 456700.
                                    return new IntegerConstantSqlExpression
                                    {
                                        Value = Convert.ToInt64(dateTimeOffset.ToString("fffffff")) * 100L
                                    };
                                case DateFunctionsDatePart.TZoffset:
                                    // TimeSpan components share the sign of the whole offset, so
                                    // +05:30 gives 5 * 60 + 30 = 330 and -03:30 gives -180 + -30 =
                                    // -210 minutes.
                                    return new IntegerConstantSqlExpression
                                    {
                                        Value = dateTimeOffset.Offset.Hours * 60 + dateTimeOffset.Offset.Minutes
                                    };
                                case DateFunctionsDatePart.IsoWeek:
                                    return new IntegerConstantSqlExpression
                                    {
                                        Value = DateFunctionsHelper.GetIsoWeekNumberForDate(dateTimeOffset)
                                    };
                                // A well-formed call with an unrecognised date part reduces to an
                                // unknown value instead of falling back to the base class.
                                case DateFunctionsDatePart.Unknown:
                                default:
                                    return new UnknownSqlExpression();
                            }
                        }
                    }
                }
            }

            // A wrong argument count, a non-identifier date part, a non-string date or an
            // unparsable date all end here.
            return base.Reduce(parameters);
        }

        /// <inheritdoc />
        public override string FunctionName { get; set; } = "DATEPART";
    }
}
