/*
 * Folds DATENAME calls into constants when the first argument reduces to an identifier and the
 * second to a string that DateTimeOffset.TryParse accepts. The identifier is mapped by
 * DateFunctionsHelper.ParseDatePart, and the switch picks which part of the parsed date becomes
 * the result. Month, weekday and tz offset give string constants, and the other recognized parts
 * give integers. Calls that fail any check go to the base reduction.
 */
using System;

using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Helpers;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class DateNameFunction : FunctionSqlExpression
    {
        private string functionName = "DATENAME";

        public override string FunctionName
        {
            get { return this.functionName; }
            set { this.functionName = value; }
        }

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // The && chain short-circuits, so each TryGetReduced and the parse run only if the
            // checks before them succeed, and the out variables are only used when all four
            // succeed.
            if (parameters.Count == 2 &&
                parameters.TryGetReduced(0, out IdentifierConstantSqlExpression datepartExpression) &&
                parameters.TryGetReduced(1, out StringConstantSqlExpression dateExpression) &&
                System.DateTimeOffset.TryParse(dateExpression.Value, out System.DateTimeOffset date))
            {
                var datepart = DateFunctionsHelper.ParseDatePart(datepartExpression.Value);

                switch (datepart)
                {
                    case DateFunctionsDatePart.Year:
                        return new IntegerConstantSqlExpression { Value = date.Year };
                    case DateFunctionsDatePart.Quarter:
                        // Integer division maps months to quarters, for example May gives (5 + 2)
                        // / 3 = 2 and December gives (12 + 2) / 3 = 4.
                        return new IntegerConstantSqlExpression { Value = (date.Month + 2) / 3 };
                    case DateFunctionsDatePart.Month:
                        // The custom format "MMMM" gives the full month name in the current
                        // culture, such as "January" under an English culture.
                        return new StringConstantSqlExpression { Value = date.ToString("MMMM") };
                    case DateFunctionsDatePart.DayofYear:
                        return new IntegerConstantSqlExpression { Value = date.DayOfYear };
                    case DateFunctionsDatePart.Day:
                        return new IntegerConstantSqlExpression { Value = date.Day };
                    case DateFunctionsDatePart.Week:
                        return new IntegerConstantSqlExpression { Value = DateFunctionsHelper.GetWeekNumberForDate(date) };
                    case DateFunctionsDatePart.WeekDay:
                        // The DayOfWeek enum name is used as-is, such as "Wednesday".
                        return new StringConstantSqlExpression { Value = date.DayOfWeek.ToString() };
                    case DateFunctionsDatePart.Hour:
                        return new IntegerConstantSqlExpression { Value = date.Hour };
                    case DateFunctionsDatePart.Minute:
                        return new IntegerConstantSqlExpression { Value = date.Minute };
                    case DateFunctionsDatePart.Second:
                        return new IntegerConstantSqlExpression { Value = date.Second };
                    case DateFunctionsDatePart.Millisecond:
                        return new IntegerConstantSqlExpression { Value = date.Millisecond };
                    case DateFunctionsDatePart.Microsecond:
                        // The format "ffffff" keeps six fractional digits, so a time ending in
                        // .1234567 gives "123456" and the value 123456.
                        return new IntegerConstantSqlExpression { Value = Convert.ToInt64(date.ToString("ffffff")) };
                    case DateFunctionsDatePart.Nanosecond:
                        // Seven fractional digits are 100-nanosecond units, so "1234567" times 100
                        // gives 123456700.
                        return new IntegerConstantSqlExpression { Value = Convert.ToInt64(date.ToString("fffffff")) * 100 };
                    case DateFunctionsDatePart.TZoffset:
                        return new StringConstantSqlExpression { Value = DateFunctionsHelper.GetTzOffsetForDate(date) };
                    case DateFunctionsDatePart.IsoWeek:
                        return new IntegerConstantSqlExpression { Value = DateFunctionsHelper.GetIsoWeekNumberForDate(date) };

                    // An unrecognized part name gives an UnknownSqlExpression instead of the base
                    // reduction.
                    case DateFunctionsDatePart.Unknown:
                    default:
                        return new UnknownSqlExpression();
                }
            }

            return base.Reduce(parameters);
        }
    }
}
