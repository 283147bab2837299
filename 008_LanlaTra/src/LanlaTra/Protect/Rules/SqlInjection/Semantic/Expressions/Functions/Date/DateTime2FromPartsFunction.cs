/*
 * Folds an eight-argument DATETIME2FROMPARTS call whose arguments are all number constants into a
 * string constant typed as datetime2. Year through second build a DateTime. The fraction and
 * precision are turned into a text suffix by DateFunctionsHelper.TryGetFractionalPart and appended
 * after the seconds. Anything that fails the checks or throws falls back to the base reduction.
 */
using System;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Helpers;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class DateTime2FromPartsFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "DATETIME2FROMPARTS";
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 8)
            {
                try
                {
                    // Each number is truncated to int by the cast; a value beyond the int range
                    // makes the cast throw OverflowException, which the catch below absorbs.
                    if (parameters.TryGetReduced(
                               0, out NumberConstantSqlExpression year)
                           && parameters.TryGetReduced(
                               1, out NumberConstantSqlExpression month)
                           && parameters.TryGetReduced(
                               2, out NumberConstantSqlExpression day)
                           && parameters.TryGetReduced(
                               3, out NumberConstantSqlExpression hour)
                           && parameters.TryGetReduced(
                               4, out NumberConstantSqlExpression minute)
                           && parameters.TryGetReduced(
                               5, out NumberConstantSqlExpression second)
                           && parameters.TryGetReduced(
                               6, out NumberConstantSqlExpression fraction)
                           && parameters.TryGetReduced(
                               7, out NumberConstantSqlExpression precision)
                           && DateFunctionsHelper.TryGetFractionalPart(
                               (int)fraction.CoerceToDecimal(),
                               (int)precision.CoerceToDecimal(),
                               out string fractionAsString))
                    {
                        // The constructor throws for an impossible date such as month 13 or 30
                        // February; that exception also lands in the empty catch, so the call is
                        // left to base.Reduce.
                        DateTime parsedTime = new DateTime(
                            (int)year.CoerceToDecimal(),
                            (int)month.CoerceToDecimal(),
                            (int)day.CoerceToDecimal(),
                            (int)hour.CoerceToDecimal(),
                            (int)minute.CoerceToDecimal(),
                            (int)second.CoerceToDecimal());
                        // The seconds are formatted without a fraction because the fraction text
                        // from the helper is appended after them.
                        return new StringConstantSqlExpression()
                        {
                            Value = parsedTime.ToString("yyyy-MM-dd HH:mm:ss")
                                    + fractionAsString,
                            InferredDataType = "datetime2"
                        };
                    }
                }
                catch { }
            }

            return base.Reduce(parameters);
        }
    }
}
