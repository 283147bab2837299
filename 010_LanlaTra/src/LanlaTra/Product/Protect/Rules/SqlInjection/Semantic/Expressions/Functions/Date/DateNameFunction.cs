/*
 * Folds a DATENAME call into a constant when its first argument reduces to an identifier naming a
 * date part and its second to a string that parses as a DateTimeOffset. DateFunctionsHelper maps
 * the identifier to a DateFunctionsDatePart, and the switch picks the component to return. Month
 * and weekday come back as names, the time-zone offset as text from the helper, and every other
 * part as an integer. An unrecognised date part yields an UnknownSqlExpression, while a wrong
 * argument count, wrong types or an unparsable string leave reduction to the base class.
 */
using System;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
    using Helpers;

    public class DateNameFunction : FunctionSqlExpression
    {
        /// <inheritdoc />
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // Only the two-argument form is folded, and the date part must come first as a bare
            // identifier, not a quoted string.
            if (parameters.Count == 2)
            {
                if (parameters.TryGetReduced(0, out IdentifierConstantSqlExpression datePart))
                {
                    if (parameters.TryGetReduced(1, out StringConstantSqlExpression datetimeOffsetString))
                    {
                        // TryParse follows the current culture's date formats, and a string with
                        // no explicit offset takes the local time zone's offset, so the same text
                        // can reduce differently on different machines.
                        if (DateTimeOffset.TryParse(datetimeOffsetString.Value, out DateTimeOffset datetimeOffsetValue))
                        {
                            var datePartValue = DateFunctionsHelper.ParseDatePart(datePart.Value);
                            switch (datePartValue)
                            {
                                case DateFunctionsDatePart.Year:
                                    return new IntegerConstantSqlExpression
                                    {
                                        Value = datetimeOffsetValue.Year
                                    };
                                case DateFunctionsDatePart.Quarter:
                                    // Integer division maps months to quarters: May gives (5 + 2)
                                    // / 3 = 2 and December gives 14 / 3 = 4.
                                    return new IntegerConstantSqlExpression
                                    {
                                        Value = (datetimeOffsetValue.Month + 2) / 3
                                    };
                                case DateFunctionsDatePart.Month:
                                    // The custom format MMMM gives the full month name in the
                                    // current culture, for example "May".
                                    return new StringConstantSqlExpression
                                    {
                                        Value = datetimeOffsetValue.ToString("MMMM")
                                    };
                                case DateFunctionsDatePart.DayofYear:
                                    return new IntegerConstantSqlExpression
                                    {
                                        Value = datetimeOffsetValue.DayOfYear
                                    };
                                case DateFunctionsDatePart.Day:
                                    return new IntegerConstantSqlExpression
                                    {
                                        Value = datetimeOffsetValue.Day
                                    };
                                case DateFunctionsDatePart.Week:
                                    return new IntegerConstantSqlExpression
                                    {
                                        Value = DateFunctionsHelper.GetWeekNumberForDate(datetimeOffsetValue)
                                    };
                                case DateFunctionsDatePart.WeekDay:
                                    // The enum name is used, so the result is an English day name
                                    // such as "Tuesday" whatever the culture.
                                    return new StringConstantSqlExpression
                                    {
                                        Value = datetimeOffsetValue.DayOfWeek.ToString()
                                    };
                                case DateFunctionsDatePart.Hour:
                                    return new IntegerConstantSqlExpression
                                    {
                                        Value = datetimeOffsetValue.Hour
                                    };
                                case DateFunctionsDatePart.Minute:
                                    return new IntegerConstantSqlExpression
                                    {
                                        Value = datetimeOffsetValue.Minute
                                    };
                                case DateFunctionsDatePart.Second:
                                    return new IntegerConstantSqlExpression
                                    {
                                        Value = datetimeOffsetValue.Second
                                    };
                                case DateFunctionsDatePart.Millisecond:
                                    return new IntegerConstantSqlExpression
                                    {
                                        Value = datetimeOffsetValue.Millisecond
                                    };
                                case DateFunctionsDatePart.Microsecond:
                                    // Six fraction specifiers give the first six digits of the
                                    // second's fraction, truncated rather than rounded: a fraction
                                    // of .1234567 yields "123456" and so 123456.
                                    return new IntegerConstantSqlExpression
                                    {
                                        Value = Convert.ToInt64(datetimeOffsetValue.ToString("ffffff"))
                                    };
                                case DateFunctionsDatePart.Nanosecond:
                                    // Seven digits are whole 100-nanosecond ticks, so multiplying
                                    // by 100 gives nanoseconds: .1234567 becomes 1234567 * 100 =
                                    // 123456700.
                                    return new IntegerConstantSqlExpression
                                    {
                                        Value = Convert.ToInt64(datetimeOffsetValue.ToString("fffffff")) * 100L
                                    };
                                case DateFunctionsDatePart.TZoffset:
                                    return new StringConstantSqlExpression
                                    {
                                        Value = DateFunctionsHelper.GetTzOffsetForDate(datetimeOffsetValue)
                                    };
                                case DateFunctionsDatePart.IsoWeek:
                                    return new IntegerConstantSqlExpression
                                    {
                                        Value = DateFunctionsHelper.GetIsoWeekNumberForDate(datetimeOffsetValue)
                                    };
                                // A well-formed call whose date part the helper does not recognise
                                // reduces to an unknown value rather than going to the base class.
                                case DateFunctionsDatePart.Unknown:
                                default:
                                    return new UnknownSqlExpression();
                            }
                        }
                    }
                }
            }

            // Reached when the argument count, the argument types or the date string do not fit.
            return base.Reduce(parameters);
        }

        /// <inheritdoc />
        public override string FunctionName { get; set; } = "DATENAME";
    }
}
