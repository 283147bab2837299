/*
 * Folds a DATEADD call whose date part, count and date string are all constants into a new string
 * constant holding the shifted date. Reduce checks the argument shapes and converts the count to
 * int. It then picks the output format and uses IsDatePartInvalidForDataType to reject date parts
 * that don't fit the date's inferred type, before applying the matching DateTimeOffset Add method.
 * Calls that don't match go to the base class, and results that can't be computed become
 * UnknownSqlExpression.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using System;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Helpers;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    /// <summary>
    /// More info at https://docs.microsoft.com/en-us/sql/t-sql/functions/dateadd-transact-sql.
    /// </summary>
    public class DateAddFunction : FunctionSqlExpression
    {
        /// <summary>
        /// Fallback output format, used when GetDefaultDataFormat returns null or empty for the
        /// date.
        /// </summary>
        private const string LiteralStringAddFormat = "yyyy-MM-dd HH:mm:ss.fff";

        public override string FunctionName { get; set; } = "DATEADD";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // Folding needs exactly three arguments, in the order identifier, number and string,
            // and the string must parse as a DateTimeOffset; if any check fails, the call goes to
            // the base class below.
            if (parameters.Count == 3
                && parameters.TryGetReduced(0, out IdentifierConstantSqlExpression datePart)
                && parameters.TryGetReduced(1, out NumberConstantSqlExpression number)
                && parameters.TryGetReduced(2, out StringConstantSqlExpression date)
                && DateTimeOffset.TryParse(date.Value, out var dateHolder))
            {
                var datePartValue = DateFunctionsHelper.ParseDatePart(datePart.Value);
                // The cast truncates fractional units, so 2.9 adds 2 units. A number outside the
                // int range gives an unknown result.
                var numberValue = number.CoerceToDecimal();
                if (numberValue > int.MaxValue || numberValue < int.MinValue)
                {
                    return new UnknownSqlExpression();
                }
                var numberOfUnits = (int)numberValue;

                // The date's own default format wins, so the result is written back in that
                // format; only a null or empty value falls back to LiteralStringAddFormat.
                var defaultDateFormat = StringConstantSqlExpressionHelper.GetDefaultDataFormat(date);
                var dateFormat = !string.IsNullOrEmpty(defaultDateFormat)
                    ? defaultDateFormat
                    : LiteralStringAddFormat;

                // This check runs before any arithmetic, so a date part the inferred type can't
                // take, such as Hour on a date, gives an unknown result instead of being folded.
                if (IsDatePartInvalidForDataType(datePartValue, date.InferredDataType))
                {
                    return new UnknownSqlExpression();
                }

                try
                {
                // Each case keeps the input's InferredDataType on the result. Larger units are
                // built from smaller ones: Quarter 2 becomes AddMonths(6) and Week 3 becomes
                // AddDays(21). DayofYear and WeekDay add plain days, like Day.
                switch (datePartValue)
                {
                    case DateFunctionsDatePart.Year:
                        return new StringConstantSqlExpression { Value = dateHolder.AddYears(numberOfUnits).ToString(dateFormat), InferredDataType = date.InferredDataType };
                    case DateFunctionsDatePart.Quarter:
                        return new StringConstantSqlExpression { Value = dateHolder.AddMonths(numberOfUnits * 3).ToString(dateFormat), InferredDataType = date.InferredDataType };
                    case DateFunctionsDatePart.Month:
                        return new StringConstantSqlExpression { Value = dateHolder.AddMonths(numberOfUnits).ToString(dateFormat), InferredDataType = date.InferredDataType };
                    case DateFunctionsDatePart.DayofYear:
                    case DateFunctionsDatePart.WeekDay:
                    case DateFunctionsDatePart.Day:
                        return new StringConstantSqlExpression { Value = dateHolder.AddDays(numberOfUnits).ToString(dateFormat), InferredDataType = date.InferredDataType };
                    case DateFunctionsDatePart.Week:
                        return new StringConstantSqlExpression { Value = dateHolder.AddDays(numberOfUnits * 7).ToString(dateFormat), InferredDataType = date.InferredDataType };
                    case DateFunctionsDatePart.Hour:
                        return new StringConstantSqlExpression { Value = dateHolder.AddHours(numberOfUnits).ToString(dateFormat), InferredDataType = date.InferredDataType };
                    case DateFunctionsDatePart.Minute:
                        return new StringConstantSqlExpression { Value = dateHolder.AddMinutes(numberOfUnits).ToString(dateFormat), InferredDataType = date.InferredDataType };
                    case DateFunctionsDatePart.Second:
                        return new StringConstantSqlExpression { Value = dateHolder.AddSeconds(numberOfUnits).ToString(dateFormat), InferredDataType = date.InferredDataType };
                    case DateFunctionsDatePart.Millisecond:
                        return new StringConstantSqlExpression { Value = dateHolder.AddMilliseconds(numberOfUnits).ToString(dateFormat), InferredDataType = date.InferredDataType };
                    case DateFunctionsDatePart.Microsecond:
                        // A tick is 100 nanoseconds, so each microsecond is 10 ticks; 5
                        // microseconds adds 50 ticks.
                        return new StringConstantSqlExpression { Value = dateHolder.AddTicks(numberOfUnits * 10).ToString(dateFormat), InferredDataType = date.InferredDataType };
                    case DateFunctionsDatePart.Nanosecond:
                        // Integer division turns nanoseconds into whole ticks, so 250 adds 2 ticks
                        // and any value from -99 to 99 adds none.
                        return new StringConstantSqlExpression { Value = dateHolder.AddTicks(numberOfUnits / 100).ToString(dateFormat), InferredDataType = date.InferredDataType };
                    default:
                        return new UnknownSqlExpression();
                }
                }
                catch (ArgumentOutOfRangeException)
                {
                    // A result outside the DateTimeOffset range gives an unknown result.
                    return new UnknownSqlExpression();
                }
            }

            return base.Reduce(parameters);
        }

        /// <summary>
        /// Returns true when the date part can't apply to the given inferred type. A date allows
        /// only Day, Month and Year, a time allows everything except those three, and smalldatetime
        /// or datetime reject Microsecond and Nanosecond.
        /// </summary>
        private bool IsDatePartInvalidForDataType(DateFunctionsDatePart datePart, string dataType)
        {
            if (dataType == "date")
            {
                return !(datePart == DateFunctionsDatePart.Day ||
                         datePart == DateFunctionsDatePart.Month ||
                         datePart == DateFunctionsDatePart.Year);
            }

            if (dataType == "time")
            {
                return datePart == DateFunctionsDatePart.Day ||
                       datePart == DateFunctionsDatePart.Month ||
                       datePart == DateFunctionsDatePart.Year;
            }

            if (dataType == "smalldatetime" || dataType == "datetime")
            {
                return datePart == DateFunctionsDatePart.Microsecond ||
                       datePart == DateFunctionsDatePart.Nanosecond;
            }

            // Any other type, including null, accepts every date part.
            return false;
        }
    }
}
