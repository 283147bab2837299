/*
 * Reduces EOMONTH to a date-typed string constant for the last day of a parsed date string's
 * month. That month can be shifted by a whole number of months given as a numeric second argument.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using System;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class EndOfMonthFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "EOMONTH";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count != 1 && parameters.Count != 2) return base.Reduce(parameters);

            // The first argument must be a parseable date string, and a numeric first argument
            // falls back.
            if (!parameters.TryGetReduced<Constants.StringConstantSqlExpression>(0, out var dateString) ||
                !DateTimeOffset.TryParse(dateString.Value, out var dateValue))
            {
                return base.Reduce(parameters);
            }

            // A second argument that is not a numeric constant is ignored, and the original month
            // is used.
            if (parameters.Count == 2 && parameters.TryGetReduced<NumberConstantSqlExpression>(1, out var numericArgument))
            {
                try
                {
                    // The int cast throws OverflowException beyond int range, and AddMonths throws
                    // ArgumentOutOfRangeException past the supported year range; both lead to the
                    // fallback.
                    int monthsToAdd = (int)numericArgument.CoerceToDecimal();
                    dateValue = dateValue.AddMonths(monthsToAdd);
                }
                catch (Exception e) when (e is OverflowException || e is ArgumentOutOfRangeException)
                {
                    return base.Reduce(parameters);
                }
            }

            // Time and offset are dropped here. For 2021-01-31 with 1, AddMonths gives 2021-02-28,
            // the next month starts on 2021-03-01, and one day back is 2021-02-28.
            var firstDayOfMonth = new DateTime(dateValue.Year, dateValue.Month, 1);
            DateTime lastDayOfMonth = firstDayOfMonth.AddMonths(1);

            return Constants.StringConstantSqlExpressionHelper.CreateExpressionWithDefaultDateTimeFormat(lastDayOfMonth.AddDays(-1), "date");
        }
    }
}
