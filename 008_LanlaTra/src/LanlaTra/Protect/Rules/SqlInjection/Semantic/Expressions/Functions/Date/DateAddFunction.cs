/*
 * Evaluates a DATEADD call whose arguments are all constants into a string constant holding the
 * shifted date. Reduce needs a date-part identifier, a numeric count and a string that parses as a
 * DateTimeOffset. It formats the result with the default format the string carries for its
 * inferred data type, or with a fixed literal format when there is none. Unsupported parts, parts
 * that clash with the data type, and dates outside the representable range give an unknown value.
 * Any other argument shape goes to the base reduction.
 */
using System;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Helpers;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class DateAddFunction : FunctionSqlExpression
    {
        /// <summary>
        /// Used when the date string has no default format; for example, adding 2 months to
        /// '2020-01-31 10:00' renders as 2020-03-31 10:00:00.000.
        /// </summary>
        private const string LiteralStringAddFormat = "yyyy-MM-dd HH:mm:ss.fff";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 3)
            {
                // All four conditions must hold; a third argument such as 'abc' that does not
                // parse as a date falls through to base.Reduce.
                if (parameters.TryGetReduced(0, out IdentifierConstantSqlExpression datePartExpression) &&
                    parameters.TryGetReduced(1, out NumberConstantSqlExpression dateValueExpression) &&
                    parameters.TryGetReduced(2, out StringConstantSqlExpression dateExpression) &&
                    DateTimeOffset.TryParse(dateExpression.Value, out DateTimeOffset date))
                {
                    // A fractional count is truncated toward zero, so 2.9 adds 2 units. A count
                    // outside the int range gives an unknown value.
                    var decimalValue = dateValueExpression.CoerceToDecimal();
                    // The range is checked on the decimal before the cast, because an explicit
                    // decimal-to-int conversion outside the int range throws instead of wrapping.
                    if (decimalValue > int.MaxValue || decimalValue < int.MinValue)
                    {
                        return new UnknownSqlExpression();
                    }
                    var dateValue = (int)decimalValue;
                    var datePartOutput = DateFunctionsHelper.ParseDatePart(datePartExpression.Value);
                    // When the helper gives null or empty, the fixed format is used and the
                    // part-versus-type check below is skipped entirely.
                    string dateFormat = StringConstantSqlExpressionHelper.GetDefaultDataFormat(dateExpression);

                    if (string.IsNullOrEmpty(dateFormat))
                    {
                        dateFormat = LiteralStringAddFormat;
                    }
                    else if (this.IsDatePartInvalidForDataType(datePartOutput, dateExpression.InferredDataType))
                    {
                        // A typed value refuses parts its type cannot hold; for example, adding
                        // hours to a date-typed string gives an unknown value.
                        return new UnknownSqlExpression();
                    }

                    // The DateTimeOffset Add methods throw ArgumentOutOfRangeException when the
                    // result leaves years 1 to 9999. For example, adding 9000 years to 2020-01-01
                    // throws, and the catch turns that into an unknown value.
                    try
                    {
                    switch (datePartOutput)
                    {
                        case DateFunctionsDatePart.Year:
                            return new StringConstantSqlExpression
                            {
                                Value = date.AddYears(dateValue).ToString(dateFormat),
                                InferredDataType = dateExpression.InferredDataType,
                            };

                        // A quarter is three months, and AddMonths clamps to the month's last day,
                        // so 1 quarter from 2020-01-31 gives 2020-04-30.
                        case DateFunctionsDatePart.Quarter:
                            return new StringConstantSqlExpression
                            {
                                Value = date.AddMonths(dateValue * 3).ToString(dateFormat),
                                InferredDataType = dateExpression.InferredDataType,
                            };

                        case DateFunctionsDatePart.Month:
                            return new StringConstantSqlExpression
                            {
                                Value = date.AddMonths(dateValue).ToString(dateFormat),
                                InferredDataType = dateExpression.InferredDataType,
                            };

                        // Day of year, day and weekday all move in whole days, so each adds the
                        // count as days.
                        case DateFunctionsDatePart.DayofYear:
                        case DateFunctionsDatePart.Day:
                        case DateFunctionsDatePart.WeekDay:
                            return new StringConstantSqlExpression
                            {
                                Value = date.AddDays(dateValue).ToString(dateFormat),
                                InferredDataType = dateExpression.InferredDataType,
                            };

                        case DateFunctionsDatePart.Week:
                            return new StringConstantSqlExpression
                            {
                                Value = date.AddDays(dateValue * 7).ToString(dateFormat),
                                InferredDataType = dateExpression.InferredDataType,
                            };

                        case DateFunctionsDatePart.Hour:
                            return new StringConstantSqlExpression
                            {
                                Value = date.AddHours(dateValue).ToString(dateFormat),
                                InferredDataType = dateExpression.InferredDataType,
                            };

                        case DateFunctionsDatePart.Minute:
                            return new StringConstantSqlExpression
                            {
                                Value = date.AddMinutes(dateValue).ToString(dateFormat),
                                InferredDataType = dateExpression.InferredDataType,
                            };
                        case DateFunctionsDatePart.Second:
                            return new StringConstantSqlExpression
                            {
                                Value = date.AddSeconds(dateValue).ToString(dateFormat),
                                InferredDataType = dateExpression.InferredDataType,
                            };

                        case DateFunctionsDatePart.Millisecond:
                            return new StringConstantSqlExpression
                            {
                                Value = date.AddMilliseconds(dateValue).ToString(dateFormat),
                                InferredDataType = dateExpression.InferredDataType,
                            };

                        // A tick is 100 nanoseconds, so one microsecond is 10 ticks.
                        case DateFunctionsDatePart.Microsecond:
                            return new StringConstantSqlExpression
                            {
                                Value = date.AddTicks(dateValue * 10).ToString(dateFormat),
                                InferredDataType = dateExpression.InferredDataType,
                            };

                        // Integer division drops the remainder, so 250 nanoseconds adds 2 ticks
                        // and anything under 100 adds nothing.
                        case DateFunctionsDatePart.Nanosecond:
                            return new StringConstantSqlExpression
                            {
                                Value = date.AddTicks(dateValue / 100).ToString(dateFormat),
                                InferredDataType = dateExpression.InferredDataType,
                            };

                        // Default, and any part not listed above, cannot be evaluated.
                        case DateFunctionsDatePart.Default:
                        default:
                            return new UnknownSqlExpression();
                    }
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        return new UnknownSqlExpression();
                    }
                }
            }

            return base.Reduce(parameters);
        }

        /// <summary>
        /// Returns true when the part does not fit the inferred type. For date, only Day, Month and
        /// Year are allowed, so Quarter and Week are rejected. Time rejects exactly those three.
        /// Smalldatetime and datetime reject Microsecond and Nanosecond. Any other type string
        /// passes, and the comparison is case-sensitive.
        /// </summary>
        private bool IsDatePartInvalidForDataType(DateFunctionsDatePart datePart, string dataType)
        {
            if (dataType == @"date")
            {
                if (datePart == DateFunctionsDatePart.Day || datePart == DateFunctionsDatePart.Month || datePart == DateFunctionsDatePart.Year)
                {
                    return false;
                }

                return true;
            }

            if (dataType == @"time")
            {
                if (datePart == DateFunctionsDatePart.Day || datePart == DateFunctionsDatePart.Month || datePart == DateFunctionsDatePart.Year)
                {
                    return true;
                }

                return false;
            }

            if (dataType == @"smalldatetime" || dataType == @"datetime")
            {
                if (datePart == DateFunctionsDatePart.Microsecond || datePart == DateFunctionsDatePart.Nanosecond)
                {
                    return true;
                }

                return false;
            }

            return false;
        }

        public override string FunctionName { get; set; } = "DATEADD";
    }
}
