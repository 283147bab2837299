/*
 * Folds a DATETIME2FROMPARTS call into a string constant typed datetime2 when all eight arguments
 * are numeric constants, and otherwise hands the call to the base reduction. The date-time text
 * comes from a DateTime built from the first six arguments. The fraction text comes from the date
 * helper, given the fraction and precision arguments.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using System;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class DateTime2FromPartsFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "DATETIME2FROMPARTS";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // Any other argument count goes to the base reduction, so the index lookups below can
            // rely on positions 0 to 7.
            if (parameters.Count != 8) return base.Reduce(parameters);

            try
            {
                // Every lookup and the fraction helper must succeed, or the if falls through to
                // the base reduction; each int cast truncates, so 5.9 seconds becomes 5.
                if (
                    parameters.TryGetReduced<NumberConstantSqlExpression>(0, out var yearArgument) &&
                    parameters.TryGetReduced<NumberConstantSqlExpression>(1, out var monthArgument) &&
                    parameters.TryGetReduced<NumberConstantSqlExpression>(2, out var dayArgument) &&
                    parameters.TryGetReduced<NumberConstantSqlExpression>(3, out var hourArgument) &&
                    parameters.TryGetReduced<NumberConstantSqlExpression>(4, out var minuteArgument) &&
                    parameters.TryGetReduced<NumberConstantSqlExpression>(5, out var secondArgument) &&
                    parameters.TryGetReduced<NumberConstantSqlExpression>(6, out var fractionArgument) &&
                    parameters.TryGetReduced<NumberConstantSqlExpression>(7, out var precisionArgument) &&
                    Helpers.DateFunctionsHelper.TryGetFractionalPart((int)fractionArgument.CoerceToDecimal(), (int)precisionArgument.CoerceToDecimal(), out var millisecondString)
                )
                {
                    // An impossible date such as month 13 or February 30 makes this constructor
                    // throw, and the catch below turns that into the fallback.
                    var date = new DateTime(
                        (int)yearArgument.CoerceToDecimal(),
                        (int)monthArgument.CoerceToDecimal(),
                        (int)dayArgument.CoerceToDecimal(),
                        (int)hourArgument.CoerceToDecimal(),
                        (int)minuteArgument.CoerceToDecimal(),
                        (int)secondArgument.CoerceToDecimal()
                    );

                    // For 2020, 1, 2, 3, 4, 5 the value starts 2020-01-02 03:04:05, followed
                    // directly by the helper's fraction text.
                    return new Constants.StringConstantSqlExpression
                    {
                        Value = date.ToString("yyyy-MM-dd HH:mm:ss") + millisecondString,
                        InferredDataType = "datetime2"
                    };
                }
            }
            catch
            {
                // Just ignore this at the moment, we'll put it through the regular sql parsing
            }

            return base.Reduce(parameters);
        }
    }
}
