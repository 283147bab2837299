/*
 * Evaluates a DATEFROMPARTS call whose three arguments are numeric constants into a string
 * constant typed as date, formatted by the helper.
 */
using System;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class DateFromPartsFunction : FunctionSqlExpression
    {
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 3)
            {
                try
                {
                    if (parameters.TryGetReduced(0, out NumberConstantSqlExpression yearExpression) &&
                                    parameters.TryGetReduced(1, out NumberConstantSqlExpression monthExpression) &&
                                    parameters.TryGetReduced(2, out NumberConstantSqlExpression dayExpression))
                    {
                        // Each number is truncated to int. An invalid date such as month 13 or
                        // 2021-02-29, or a value outside the int range, throws, and the empty
                        // catch sends the call to base.Reduce.
                        return StringConstantSqlExpressionHelper.CreateExpressionWithDefaultDateTimeFormat(
                            new DateTime((int)yearExpression.CoerceToDecimal(), (int)monthExpression.CoerceToDecimal(), (int)dayExpression.CoerceToDecimal()),
                            @"date");
                    }
                }
                catch
                {
                }
            }

            return base.Reduce(parameters);
        }

        public override string FunctionName { get; set; } = "DATEFROMPARTS";
    }
}
