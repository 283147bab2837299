/*
 * Folds a DATEADD(datepart, number, date) call whose arguments all reduce to constants into a new
 * date string constant. The part identifier is mapped through DateFunctionsHelper.ParseDatePart,
 * the number is coerced to an int, and the date string is parsed with DateTimeOffset.TryParse. The
 * result keeps the input's inferred data type and uses that type's default format when the helper
 * returns one, otherwise a millisecond literal format. Argument shapes it can't match go to the
 * base reduction, while an out-of-range increment, a part not allowed for the data type, an
 * unhandled part or a date overflow give an UnknownSqlExpression.
 */
using System;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Helpers;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class DateAddFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; }  = "DATEADD";

        /// <summary>
        /// Fallback output format for a date string with no default format; it keeps milliseconds
        /// and matches what CURRENT_TIMESTAMP produces.
        /// </summary>
        private const string _literalStringAddFormat = "yyyy-MM-dd HH:mm:ss.fff";
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // Every check must pass: the part must be a bare identifier, the increment a number
            // constant and the date a string DateTimeOffset can parse; DATEADD(day, 1, 'abc')
            // fails the parse and goes to the base reduction.
            if (parameters.Count == 3 &&
                parameters.TryGetReduced(0, out IdentifierConstantSqlExpression datePartParameter) &&
                parameters.TryGetReduced(1, out NumberConstantSqlExpression incrementParameter) &&
                parameters.TryGetReduced(2, out StringConstantSqlExpression dateParameter) &&
                DateTimeOffset.TryParse(dateParameter.Value, out var dateParameterInstance))
            {
                decimal incrementValue = incrementParameter.CoerceToDecimal();
                // The range is checked on the decimal before the cast, so an increment past the
                // int range gives Unknown rather than reaching the cast, which truncates fractions
                // toward zero (2.7 becomes 2).
                if (incrementValue > int.MaxValue || incrementValue < int.MinValue)
                {
                    return new UnknownSqlExpression();
                }
                int increment = (int)incrementValue;
                var datePart = DateFunctionsHelper.ParseDatePart(datePartParameter.Value);
                var defaultDateFormat = StringConstantSqlExpressionHelper.GetDefaultDataFormat(dateParameter);

                string outputFormat;
                // The data-type check runs only when the string has a default format; a plain
                // literal with none accepts every part.
                if (!string.IsNullOrEmpty(defaultDateFormat))
                {
                    if (IsDatePartInvalidForDataType(datePart, dateParameter.InferredDataType))
                    {
                        return new UnknownSqlExpression();
                    }

                    outputFormat = defaultDateFormat;
                }
                else
                {
                    outputFormat = _literalStringAddFormat;
                }

                // The Add methods throw ArgumentOutOfRangeException when the result leaves the
                // DateTimeOffset range, such as adding a year to 9999-12-31, and the catch turns
                // that into Unknown.
                try
                {
                switch (datePart)
                {
                    case DateFunctionsDatePart.Year:
                        return new StringConstantSqlExpression
                        {
                            Value = dateParameterInstance.AddYears(increment).ToString(outputFormat),
                            InferredDataType = dateParameter.InferredDataType
                        };
                    // A quarter is three months, so an increment of 2 adds 6 months.
                    case DateFunctionsDatePart.Quarter:
                        return new StringConstantSqlExpression
                        {
                            Value = dateParameterInstance.AddMonths(increment * 3).ToString(outputFormat),
                            InferredDataType = dateParameter.InferredDataType
                        };
                    // AddMonths clamps to the last valid day, so DATEADD(month, 1, '2020-01-31')
                    // gives '2020-02-29 00:00:00.000' with the fallback format.
                    case DateFunctionsDatePart.Month:
                        return new StringConstantSqlExpression
                        {
                            Value = dateParameterInstance.AddMonths(increment).ToString(outputFormat),
                            InferredDataType = dateParameter.InferredDataType
                        };
                    // Day-of-year and weekday steps are both added as whole days.
                    case DateFunctionsDatePart.DayofYear:
                    case DateFunctionsDatePart.Day:
                    case DateFunctionsDatePart.WeekDay:
                        return new StringConstantSqlExpression
                        {
                            Value = dateParameterInstance.AddDays(increment).ToString(outputFormat),
                            InferredDataType = dateParameter.InferredDataType
                        };
                    case DateFunctionsDatePart.Week:
                        return new StringConstantSqlExpression
                        {
                            Value = dateParameterInstance.AddDays(increment * 7).ToString(outputFormat),
                            InferredDataType = dateParameter.InferredDataType
                        };
                    case DateFunctionsDatePart.Hour:
                        return new StringConstantSqlExpression
                        {
                            Value = dateParameterInstance.AddHours(increment).ToString(outputFormat),
                            InferredDataType = dateParameter.InferredDataType
                        };
                    case DateFunctionsDatePart.Minute:
                        return new StringConstantSqlExpression
                        {
                            Value = dateParameterInstance.AddMinutes(increment).ToString(outputFormat),
                            InferredDataType = dateParameter.InferredDataType
                        };
                    case DateFunctionsDatePart.Second:
                        return new StringConstantSqlExpression
                        {
                            Value = dateParameterInstance.AddSeconds(increment).ToString(outputFormat),
                            InferredDataType = dateParameter.InferredDataType
                        };
                    case DateFunctionsDatePart.Millisecond:
                        return new StringConstantSqlExpression
                        {
                            Value = dateParameterInstance.AddMilliseconds(increment).ToString(outputFormat),
                            InferredDataType = dateParameter.InferredDataType
                        };
                    // One tick is 100 ns, so each microsecond is 10 ticks.
                    case DateFunctionsDatePart.Microsecond:
                        return new StringConstantSqlExpression
                        {
                            Value = dateParameterInstance.AddTicks(increment * 10).ToString(outputFormat),
                            InferredDataType = dateParameter.InferredDataType
                        };
                    // Nanoseconds become ticks by integer division, which truncates toward zero:
                    // 250 adds 2 ticks and 99 adds none.
                    case DateFunctionsDatePart.Nanosecond:
                        return new StringConstantSqlExpression
                        {
                            Value = dateParameterInstance.AddTicks(increment / 100).ToString(outputFormat),
                            InferredDataType = dateParameter.InferredDataType
                        };
                    // Any date part with no case above, such as a time-zone offset, gives Unknown.
                    default:
                        return new UnknownSqlExpression();
                }
                }
                catch (ArgumentOutOfRangeException)
                {
                    return new UnknownSqlExpression();
                }
            }

            return base.Reduce(parameters);
        }

        /// <summary>
        /// Returns true when the part is not accepted for the inferred type: a date takes only day,
        /// month or year, a time rejects those three, and smalldatetime and datetime reject
        /// microsecond and nanosecond. Any other type string, null included, falls to the default
        /// and allows every part.
        /// </summary>
        private bool IsDatePartInvalidForDataType(DateFunctionsDatePart datePart, string dataType)
        {
            // From https://docs.microsoft.com/en-us/sql/t-sql/functions/dateadd-transact-sql?view=sql-server-ver15
            switch (dataType)
            {
                case "date":
                    return datePart != DateFunctionsDatePart.Day &&
                           datePart != DateFunctionsDatePart.Month &&
                           datePart != DateFunctionsDatePart.Year;
                case "time":
                    return datePart == DateFunctionsDatePart.Day ||
                           datePart == DateFunctionsDatePart.Month ||
                           datePart == DateFunctionsDatePart.Year;
                case "smalldatetime":
                case "datetime":
                    return datePart == DateFunctionsDatePart.Microsecond ||
                           datePart == DateFunctionsDatePart.Nanosecond;
                default:
                    return false;
            }
        }
    }
}
