/*
 * Turns YEAR with a single argument into an integer constant. A string argument is parsed with
 * DateTimeOffset.TryParse, and a numeric argument is converted by a helper. If neither works, the
 * base reduction handles the call.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Helpers;
using System;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class YearFunction: FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "YEAR";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // 1 argument: YEAR(Date)
            if (parameters.Count == 1)
            {
                // try parse string
                if (parameters.TryGetReduced(0, out StringConstantSqlExpression stringConstant))
                {
                    // TryParse without a format provider follows the current culture, so text such
                    // as '2021-03-04' gives 2021. Text it cannot read skips to the numeric check
                    // instead of throwing.
                    if (DateTimeOffset.TryParse(stringConstant.Value, out DateTimeOffset dateOffset))
                        return new IntegerConstantSqlExpression { Value = dateOffset.Year };
                }
                // Reached when the argument is not a string constant or its text did not parse.
                // The numeric conversion is left entirely to the helper, and it is used only if
                // the helper succeeds.
                if (parameters.TryGetReduced(0, out NumberConstantSqlExpression number))
                {
                    // try parse numeric
                    if (DateFunctionsHelper.TryConvertNumericToDateTime(number.CoerceToDecimal(), out DateTimeOffset numericDate))
                        return new IntegerConstantSqlExpression { Value = numericDate.Year };
                }
            }

            // Used when the argument count is not one, or when no reduced form of the argument
            // could be turned into a date.
            return base.Reduce(parameters);
        }
    }
}
