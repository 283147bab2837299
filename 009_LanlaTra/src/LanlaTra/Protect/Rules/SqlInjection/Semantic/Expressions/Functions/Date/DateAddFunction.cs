/*
 * Folds a DATEADD call into a new string constant holding the shifted date, when its three
 * arguments reduce to a date-part identifier, a number and a parseable date string. Reduce checks
 * each argument in turn and falls back to the base reduction as soon as one does not fit. It
 * returns an unknown expression when the count is outside int range, when the part is not allowed
 * for the value's inferred data type, when the part is unrecognised, or when the shifted date
 * leaves the representable range. IsUnsupportedDatePart holds the per-type part rules that Reduce
 * consults.
 */
using System;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Helpers;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class DateAddFunction : FunctionSqlExpression
    {
        private string _functionName = "DATEADD";
        /// <summary>
        /// Fallback output format, used when the helper gives no format for the date argument; it
        /// keeps millisecond precision.
        /// </summary>
        private const string OutputDataFormat = "yyyy-MM-dd HH:mm:ss.fff";

        public override string FunctionName
        {
            get { return _functionName; }
            set { _functionName = value; }
        }



        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // Other argument counts, or arguments that do not reduce to the expected constant
            // kinds, skip folding and reach the base reduction at the end.
            if (parameters.Count == 3)
            {
                IdentifierConstantSqlExpression datePart;
                if (parameters.TryGetReduced<IdentifierConstantSqlExpression>(0, out datePart))
                {
                    NumberConstantSqlExpression number;
                    if (parameters.TryGetReduced<NumberConstantSqlExpression>(1, out number))
                    {
                        StringConstantSqlExpression dateExpr;
                        if (parameters.TryGetReduced(2, out dateExpr))
                        {
                            DateTimeOffset date;
                            // An unparseable date string also skips folding rather than yielding
                            // an unknown expression.
                            if (DateTimeOffset.TryParse(dateExpr.Value, out date))
                            {
                                decimal numberValue = number.CoerceToDecimal();
                                // Counts outside int range cannot be passed to the Add methods, so
                                // the result is unknown; for example 3000000000 is rejected here.
                                if (numberValue > int.MaxValue || numberValue < int.MinValue)
                                {
                                    return new UnknownSqlExpression();
                                }
                                // The decimal-to-int cast drops the fraction toward zero, so 2.9
                                // adds 2 units and -2.9 subtracts 2.
                                int n = (int)numberValue;
                                DateFunctionsDatePart interval = DateFunctionsHelper.ParseDatePart(datePart.Value);
                                string dataFormat = StringConstantSqlExpressionHelper.GetDefaultDataFormat(dateExpr);
                                // The data-type check only runs when the helper supplied a format;
                                // without one every recognised part is allowed.
                                if (!string.IsNullOrEmpty(dataFormat)) {
                                    // Reject date parts the data type does not support
                                    if (IsUnsupportedDatePart(interval, dateExpr.InferredDataType)) {
                                        return new UnknownSqlExpression();
                                    }
                                }

                                // If no data format is available, default to the full date and time format
                                string format = !string.IsNullOrEmpty(dataFormat)
                                    ? dataFormat
                                    : OutputDataFormat;
                                    
                                // The DateTimeOffset Add methods throw ArgumentOutOfRangeException
                                // when the result falls outside the representable range, and the
                                // catch below turns that into an unknown expression.
                                try
                                {
                                // Each case copies the argument's inferred data type onto the
                                // result so later reductions can apply the same type rules.
                                // Quarters map to 3 months and weeks to 7 days, so a quarter count
                                // of 2 calls AddMonths(6).
                                switch (interval)
                                {
                                    case DateFunctionsDatePart.Year:
                                        return new StringConstantSqlExpression() { Value = date.AddYears(n).ToString(format), InferredDataType = dateExpr.InferredDataType };
                                    
                                    case DateFunctionsDatePart.Quarter:
                                        return new StringConstantSqlExpression() { Value = date.AddMonths(n * 3).ToString(format), InferredDataType = dateExpr.InferredDataType };
                                    
                                    case DateFunctionsDatePart.Month:
                                        return new StringConstantSqlExpression() { Value = date.AddMonths(n).ToString(format), InferredDataType = dateExpr.InferredDataType };

                                    // Day of year and weekday are treated as plain days here, so
                                    // any of these three parts with n = 5 moves the date forward
                                    // five days.
                                    case DateFunctionsDatePart.DayofYear:
                                    case DateFunctionsDatePart.Day:
                                    case DateFunctionsDatePart.WeekDay:
                                        return new StringConstantSqlExpression() { Value = date.AddDays(n).ToString(format), InferredDataType = dateExpr.InferredDataType };
                                    
                                    case DateFunctionsDatePart.Week:
                                        return new StringConstantSqlExpression() { Value = date.AddDays(n * 7).ToString(format), InferredDataType = dateExpr.InferredDataType };
                                    
                                    case DateFunctionsDatePart.Hour:
                                        return new StringConstantSqlExpression() { Value = date.AddHours(n).ToString(format), InferredDataType = dateExpr.InferredDataType };
                                    
                                    case DateFunctionsDatePart.Minute:
                                        return new StringConstantSqlExpression() { Value = date.AddMinutes(n).ToString(format), InferredDataType = dateExpr.InferredDataType };
                                    
                                    case DateFunctionsDatePart.Second:
                                        return new StringConstantSqlExpression() { Value = date.AddSeconds(n).ToString(format), InferredDataType = dateExpr.InferredDataType };
                                    
                                    case DateFunctionsDatePart.Millisecond:
                                        return new StringConstantSqlExpression() { Value = date.AddMilliseconds(n).ToString(format), InferredDataType = dateExpr.InferredDataType };
                                    
                                    // One tick is 100 nanoseconds, so a microsecond is 10 ticks: n
                                    // = 25 adds 250 ticks.
                                    case DateFunctionsDatePart.Microsecond:
                                        return new StringConstantSqlExpression() { Value = date.AddTicks(n * 10).ToString(format), InferredDataType = dateExpr.InferredDataType };
                                    
                                    // Integer division by 100 turns nanoseconds into whole ticks,
                                    // so n = 250 adds 2 ticks and any count from -99 to 99 leaves
                                    // the date unchanged.
                                    case DateFunctionsDatePart.Nanosecond:
                                        return new StringConstantSqlExpression() { Value = date.AddTicks(n / 100).ToString(format), InferredDataType = dateExpr.InferredDataType };
                                    
                                    // Parts the helper maps to a value not listed above produce an
                                    // unknown expression.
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
                    }
                }
            }

            return base.Reduce(parameters);
        }

        /// <summary>
        /// Returns true when the part cannot be applied to the given inferred data type. The type
        /// names are compared exactly, so a name with different casing falls into the unrestricted
        /// branch.
        /// </summary>
        private bool IsUnsupportedDatePart(DateFunctionsDatePart interval, string dataType) {
            if (dataType == "date") {
                // Only day, month and year parts are supported
                if ((interval == DateFunctionsDatePart.Day) || (interval == DateFunctionsDatePart.Month) || (interval == DateFunctionsDatePart.Year)) {
                    // Quarter, Week, DayofYear and WeekDay also land in the rejecting branch for
                    // date.
                    return false;
                } else {
                    return true;
                }
            } else if (dataType == "time") {
                // Day, month and year parts are not supported
                if ((interval == DateFunctionsDatePart.Day) || (interval == DateFunctionsDatePart.Month) || (interval == DateFunctionsDatePart.Year)) {
                    return true;
                } else {
                    // Every other part, including Quarter and Week, is accepted for time.
                    return false;
                }
            } else if (dataType == "smalldatetime" || dataType == "datetime") {
                // Sub-millisecond parts are not supported
                if ((interval == DateFunctionsDatePart.Microsecond) || (interval == DateFunctionsDatePart.Nanosecond)) {
                    return true;
                } else {
                    return false;
                }
            } else {
                // Unknown data type - no restrictions
                return false;
            }
        }
    }
}
