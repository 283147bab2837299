/*
 * Folds a seven-argument DATETIMEFROMPARTS call with number-constant arguments into a constant
 * built from a DateTime, formatted through StringConstantSqlExpressionHelper and typed as
 * datetime. Calls with another argument count, a non-number argument, or values that make the
 * conversion or construction throw are left to the base reduction.
 */
using System;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class DateTimeFromPartsFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "DATETIMEFROMPARTS";
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 7)
            {
                try
                {
                    // Decimal values are truncated by the int casts, so a millisecond of 2.9
                    // becomes 2.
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
                               6, out NumberConstantSqlExpression millisecond))
                    {
                        // The DateTime constructor throws on out-of-range parts, such as a
                        // millisecond of 1000 or an hour of 24; the empty catch turns that into
                        // the fallback below.
                        DateTime parsedTime = new DateTime(
                            (int)year.CoerceToDecimal(),
                            (int)month.CoerceToDecimal(),
                            (int)day.CoerceToDecimal(),
                            (int)hour.CoerceToDecimal(),
                            (int)minute.CoerceToDecimal(),
                            (int)second.CoerceToDecimal(),
                            (int)millisecond.CoerceToDecimal());
                        return StringConstantSqlExpressionHelper.CreateExpressionWithDefaultDateTimeFormat(parsedTime, "datetime");
                    }
                }
                catch { }
            }

            return base.Reduce(parameters);
        }
    }
}
