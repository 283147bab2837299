/*
 * Folds a DATEPART call into an integer constant when its first argument is an identifier constant
 * and its second is a string literal. DateTimeOffset.TryParse parses the date text, and
 * DateFunctionsHelper.ParseDatePart maps the identifier to a part. A switch then picks the
 * component to read. A call of any other shape falls back to the base reduction.
 */
using System;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Helpers;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class DatePartFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "DATEPART";

        /// <inheritdoc />
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // All four checks must pass, in this order: exactly two arguments, the first reducing
            // to an identifier constant, the second to a string constant, and that string parsing
            // as a date; text the parser rejects leaves the call unreduced.
            if (parameters.Count == 2
                && parameters.TryGetReduced(0, out IdentifierConstantSqlExpression datePart)
                && parameters.TryGetReduced(1, out StringConstantSqlExpression dateToComputePart)
                && DateTimeOffset.TryParse(dateToComputePart.Value, out DateTimeOffset dateToCompute))
            {
                switch (DateFunctionsHelper.ParseDatePart(datePart.Value))
                {
                    case DateFunctionsDatePart.Year:
                        return new IntegerConstantSqlExpression {Value = dateToCompute.Year};
                    // Integer division groups the months in threes: month 4 gives (4 + 2) / 3 = 2,
                    // and month 12 gives 14 / 3 = 4.
                    case DateFunctionsDatePart.Quarter:
                        // The formula below provides the quarter number based on the month number
                        return new IntegerConstantSqlExpression {Value = (dateToCompute.Month + 2) / 3};
                    case DateFunctionsDatePart.Month:
                        return new IntegerConstantSqlExpression {Value = dateToCompute.Month};
                    case DateFunctionsDatePart.DayofYear:
                        return new IntegerConstantSqlExpression {Value = dateToCompute.DayOfYear};
                    case DateFunctionsDatePart.Day:
                        return new IntegerConstantSqlExpression {Value = dateToCompute.Day};
                    // This case uses DateFunctionsHelper.GetWeekNumberForDate, while the ISO week
                    // case further down calls a separate helper method.
                    case DateFunctionsDatePart.Week:
                        return new IntegerConstantSqlExpression
                        {
                            Value = DateFunctionsHelper.GetWeekNumberForDate(dateToCompute)
                        };
                    case DateFunctionsDatePart.WeekDay:
                        // The DayOfWeek enumeration starts at 0 (DayOfWeek.Sunday), but the
                        // DATEPART 'weekday' part starts at 1, which indicates Sunday. For that
                        // reason, we need to add a single day to the parsed day of week, so it
                        // yields 1 for Sunday, 2 for Monday, and so on, until 7 for Saturday.
                        return new IntegerConstantSqlExpression {Value = (int) dateToCompute.DayOfWeek + 1};
                    case DateFunctionsDatePart.Hour:
                        return new IntegerConstantSqlExpression {Value = dateToCompute.Hour};
                    case DateFunctionsDatePart.Minute:
                        return new IntegerConstantSqlExpression {Value = dateToCompute.Minute};
                    case DateFunctionsDatePart.Second:
                        return new IntegerConstantSqlExpression {Value = dateToCompute.Second};
                    case DateFunctionsDatePart.Millisecond:
                        return new IntegerConstantSqlExpression {Value = dateToCompute.Millisecond};
                    // The "ffffff" format yields the first six fraction-of-second digits, so a
                    // fraction of .1234567 seconds gives "123456" and the value 123456.
                    case DateFunctionsDatePart.Microsecond:
                        return new IntegerConstantSqlExpression
                        {
                            Value = Convert.ToInt64(dateToCompute.ToString("ffffff"))
                        };
                    // Seven fraction digits are the full 100-nanosecond tick resolution, so
                    // multiplying by 100 gives nanoseconds: .1234567 seconds gives 1234567 * 100 =
                    // 123456700.
                    case DateFunctionsDatePart.Nanosecond:
                        return new IntegerConstantSqlExpression
                        {
                            Value = Convert.ToInt64(dateToCompute.ToString("fffffff")) * 100
                        };
                    // The offset is returned as total minutes, and the TimeSpan hour and minute
                    // components share one sign: +05:30 gives 5 * 60 + 30 = 330, and -03:30 gives
                    // -180 - 30 = -210.
                    case DateFunctionsDatePart.TZoffset:
                        IntegerConstantSqlExpression tzOffset = new IntegerConstantSqlExpression();
                        tzOffset.Value = dateToCompute.Offset.Hours * 60 + dateToCompute.Offset.Minutes;
                        return tzOffset;
                    case DateFunctionsDatePart.IsoWeek:
                        return new IntegerConstantSqlExpression
                        {
                            Value = DateFunctionsHelper.GetIsoWeekNumberForDate(dateToCompute)
                        };
                    // An unrecognised part name yields an unknown expression here rather than the
                    // base fallback, which is reached only when the arguments themselves do not
                    // match.
                    case DateFunctionsDatePart.Unknown:
                    default:
                        return new UnknownSqlExpression();
                }
            }
            // Reached for any argument shape, or any unparsable date text, that the checks above
            // reject.
            return base.Reduce(parameters);
        }
    }
}
