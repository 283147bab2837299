/*
 * Reduces a one-argument DAY call to an integer constant holding the day of the month. The
 * argument is read either as a parseable date string or as a number the date helper can convert.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using System;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class DayFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "DAY";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count != 1) return base.Reduce(parameters);

            // The string path is tried first, and DateTimeOffset.TryParse turns 2021-03-15 into a
            // day of 15.
            if (parameters.TryGetReduced<Constants.StringConstantSqlExpression>(0, out var dateString) &&
                DateTimeOffset.TryParse(dateString.Value, out var dateValue))
            {
                return new Constants.IntegerConstantSqlExpression
                {
                    Value = dateValue.Day
                };
            }

            // This path runs only when the string path fails, and the DateTime returned by the
            // helper supplies the day.
            if (parameters.TryGetReduced<NumberConstantSqlExpression>(0, out var intArgument) &&
                Helpers.DateFunctionsHelper.TryConvertNumericToDateTime(intArgument.CoerceToDecimal(), out var numericDate))
            {
                return new Constants.IntegerConstantSqlExpression
                {
                    Value = numericDate.Day
                };
            }

            // Input that neither path accepts, such as an unparseable string, goes to the base
            // reduction.
            return base.Reduce(parameters);
        }
    }
}
