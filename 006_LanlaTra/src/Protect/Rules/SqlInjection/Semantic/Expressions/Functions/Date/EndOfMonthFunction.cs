using System;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    /// <summary>
    /// Reduces EOMONTH to the last day of the month, optionally shifted by a month offset, returned
    /// as a "date" literal.
    /// </summary>
    public class EndOfMonthFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "EOMONTH";

        /// <inheritdoc />
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // Count must be one or two parameters (date and, optionally, offset)
            if (parameters.Count >= 1
                && parameters.Count <= 2
                && parameters.TryGetReduced(0, out StringConstantSqlExpression dateString)
                && DateTimeOffset.TryParse(dateString.Value, out DateTimeOffset date))
            {
                // Since an offset is optionally provided, add to it if one is provided
                if (parameters.Count == 2 && parameters.TryGetReduced(1, out NumberConstantSqlExpression offset))
                {
                    // A fractional offset is truncated toward zero by the cast, so 1.9 shifts one
                    // month.
                    try
                    {
                        int dateOffset = (int) offset.CoerceToDecimal();
                        // The month shift happens before taking the month start, so a date of January
                        // 31 with offset 1 still lands in February, and the result is February's last
                        // day.
                        date = date.AddMonths(dateOffset);
                    }
                    catch (Exception e) when (e is OverflowException || e is ArgumentOutOfRangeException)
                    {
                        return base.Reduce(parameters);
                    }
                }

                // Create a representation for the first day of the month
                var firstDayOfMonth = new DateTime(date.Year, date.Month, 1);

                // Add 1 month so we can get the last day of the month
                firstDayOfMonth = firstDayOfMonth.AddMonths(1);

                // Remove 1 day, so it represents the last day of the inputted month
                return StringConstantSqlExpressionHelper.CreateExpressionWithDefaultDateTimeFormat(
                    firstDayOfMonth.AddDays(-1),
                    "date");
            }

            return base.Reduce(parameters);
        }
    }
}
