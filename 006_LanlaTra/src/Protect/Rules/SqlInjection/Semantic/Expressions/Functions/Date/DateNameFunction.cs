/*
 * Folds DATENAME(datepart, date) with an identifier part and a parseable date string into that
 * part of the date. Most parts give an integer constant, while month, weekday and time-zone offset
 * give strings; week, ISO week and offset values come from DateFunctionsHelper. An unhandled part
 * gives an UnknownSqlExpression, and any other argument shape goes to the base reduction.
 */
using System;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Helpers;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class DateNameFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; }  = "DATENAME";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 2 &&
                parameters.TryGetReduced(0, out IdentifierConstantSqlExpression datePartOrDateExpression) &&
                parameters.TryGetReduced(1, out StringConstantSqlExpression dateParameterExpression) &&
                DateTimeOffset.TryParse(dateParameterExpression.Value, out var dateParameter))
            {
                switch (DateFunctionsHelper.ParseDatePart(datePartOrDateExpression.Value))
                {
                    case DateFunctionsDatePart.Year:
                        return new IntegerConstantSqlExpression {Value = dateParameter.Year};
                    case DateFunctionsDatePart.Quarter:
                        // Integer division maps months to quarters: May gives (5 + 2) / 3 = 2.
                        return new IntegerConstantSqlExpression {Value = (dateParameter.Month + 2) / 3};
                    case DateFunctionsDatePart.Month:
                        // The MMMM pattern writes the full month name in the current culture.
                        return new StringConstantSqlExpression {Value = dateParameter.ToString("MMMM")};
                    case DateFunctionsDatePart.DayofYear:
                        return new IntegerConstantSqlExpression {Value = dateParameter.DayOfYear};
                    case DateFunctionsDatePart.Day:
                        return new IntegerConstantSqlExpression {Value = dateParameter.Day};
                    case DateFunctionsDatePart.Week:
                        return new IntegerConstantSqlExpression {Value = DateFunctionsHelper.GetWeekNumberForDate(dateParameter)};
                    case DateFunctionsDatePart.WeekDay:
                        // The DayOfWeek enum name, such as Monday, is used as it stands, whatever
                        // the culture.
                        return new StringConstantSqlExpression {Value = dateParameter.DayOfWeek.ToString()};
                    case DateFunctionsDatePart.Hour:
                        return new IntegerConstantSqlExpression {Value = dateParameter.Hour};
                    case DateFunctionsDatePart.Minute:
                        return new IntegerConstantSqlExpression {Value = dateParameter.Minute};
                    case DateFunctionsDatePart.Second:
                        return new IntegerConstantSqlExpression {Value = dateParameter.Second};
                    case DateFunctionsDatePart.Millisecond:
                        return new IntegerConstantSqlExpression {Value = dateParameter.Millisecond};
                    case DateFunctionsDatePart.Microsecond:
                        // Six fraction digits are the microseconds within the second: .1234567
                        // gives "123456", so 123456.
                        return new IntegerConstantSqlExpression {Value = Convert.ToInt64(dateParameter.ToString("ffffff"))};
                    case DateFunctionsDatePart.Nanosecond:
                        // Seven fraction digits are the ticks within the second, times 100 for
                        // nanoseconds: .1234567 gives 123456700.
                        return new IntegerConstantSqlExpression {Value = Convert.ToInt64(dateParameter.ToString("fffffff")) * 100};
                    case DateFunctionsDatePart.TZoffset:
                        return new StringConstantSqlExpression {Value = DateFunctionsHelper.GetTzOffsetForDate(dateParameter)};
                    case DateFunctionsDatePart.IsoWeek:
                        return new IntegerConstantSqlExpression {Value = DateFunctionsHelper.GetIsoWeekNumberForDate(dateParameter)};
                    default:
                        return new UnknownSqlExpression();
                }
            }

            return base.Reduce(parameters);
        }
    }
}
