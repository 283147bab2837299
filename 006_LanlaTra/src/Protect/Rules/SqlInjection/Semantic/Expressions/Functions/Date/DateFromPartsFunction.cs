/*
 * Folds DATEFROMPARTS(year, month, day) with three number constants into a date string built by
 * StringConstantSqlExpressionHelper with the "date" data type; any other call goes to the base
 * reduction.
 */
using System;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class DateFromPartsFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; }  = "DATEFROMPARTS";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 3)
            {
                try
                {
                    if (parameters.TryGetReduced(0, out NumberConstantSqlExpression year)
                        && parameters.TryGetReduced(1, out NumberConstantSqlExpression month)
                        && parameters.TryGetReduced(2, out NumberConstantSqlExpression day))
                    {
                        // Each number is cast to int, truncating fractions so 2.9 is month 2; a
                        // value past the int range or an impossible date such as month 13 or 30
                        // February throws, and the catch sends the call to the base reduction.
                        return StringConstantSqlExpressionHelper.CreateExpressionWithDefaultDateTimeFormat(new DateTime((int)year.CoerceToDecimal(), (int)month.CoerceToDecimal(), (int)day.CoerceToDecimal()), "date");
                    }
                }
                catch
                {
                    // Ignored cause we could reduce it to unknown
                }
            }

            return base.Reduce(parameters);
        }
    }
}
