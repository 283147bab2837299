/*
 * Folds EOMONTH(date [, months]) into a date-typed string constant holding the last day of the
 * month. The first argument must be a string constant that DateTimeOffset.TryParse accepts. An
 * optional numeric second argument shifts the month before the end of month is found.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    using System;
    using System.Linq;
    using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
    using LanlaTra.Protect.Rules.SqlInjection.Semantic.Helpers;

    //https://docs.microsoft.com/en-us/sql/t-sql/functions/eomonth-transact-sql
    public class EndOfMonthFunction : FunctionSqlExpression
    {
        public override string FunctionName
        {
            get { return _functionName; }
            set { _functionName = value; }
        }

        private string _functionName = "EOMONTH";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count >= 1 && parameters.Count <= 2)
            {
                if (parameters.TryGetReduced(0, out StringConstantSqlExpression str) &&
                    DateTimeOffset.TryParse(str.Value, out var dt))
                {
                    // When a second argument exists but does not reduce to a number, the month
                    // shift is skipped and the end of the unshifted month is returned.
                    if (parameters.Count == 2 &&
                        parameters.TryGetReduced(1, out NumberConstantSqlExpression monthToAdd))
                    {
                        try
                        {
                            // The cast truncates toward zero, so 1.9 adds one month. A value
                            // beyond the int range throws OverflowException.
                            int months = (int)monthToAdd.CoerceToDecimal();

                            dt = dt.AddMonths(months);
                        }
                        catch (Exception e) when (e is OverflowException || e is ArgumentOutOfRangeException)
                        {
                            return base.Reduce(parameters);
                        }
                    }

                    // The time of day and the offset are dropped. The value moves to day 1,
                    // forward one month, then back one day. For example, 2024-01-31 plus one month
                    // is clamped by AddMonths to 2024-02-29, then becomes 2024-02-01, then
                    // 2024-03-01, and finally 2024-02-29.
                    var newDateTime = new DateTime(dt.Year, dt.Month, 1).AddMonths(1).AddDays(-1);

                    return StringConstantSqlExpressionHelper.CreateExpressionWithDefaultDateTimeFormat(newDateTime, "date");
                }
            }

            return base.Reduce(parameters);
        }
    }
}
