/*
 * Turns SMALLDATETIMEFROMPARTS into a constant date string when it gets exactly five arguments
 * that all reduce to numbers. Other argument counts, non-number arguments and rejected values fall
 * back to the base reduction.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Helpers;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class SmallDateTimeFromPartsFunction: FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "SMALLDATETIMEFROMPARTS";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // 5 arguments: SMALLDATETIMEFROMPARTS ( year, month, day, hour, minute )
            if (parameters.Count == 5)
            {
                // Two kinds of input throw here: a part that is too large for an int makes the
                // cast overflow, and an impossible date makes the DateTime constructor throw, such
                // as (2021, 2, 30, 10, 5) for 30 February. The empty catch turns both cases into
                // the base fallback.
                try
                {
                    if (parameters.TryGetReduced(0, out NumberConstantSqlExpression year) &&
                        parameters.TryGetReduced(1, out NumberConstantSqlExpression month) &&
                        parameters.TryGetReduced(2, out NumberConstantSqlExpression day) &&
                        parameters.TryGetReduced(3, out NumberConstantSqlExpression hour) &&
                        parameters.TryGetReduced(4, out NumberConstantSqlExpression minutes)
                    )
                    {
                        // Each part is cast to int, which drops any fraction, so 10.7 becomes hour
                        // 10. Seconds are always 0, and the value is passed on with the type name
                        // "smalldatetime".
                        return StringConstantSqlExpressionHelper.CreateExpressionWithDefaultDateTimeFormat(
                            new System.DateTime((int)year.CoerceToDecimal(), (int)month.CoerceToDecimal(), (int)day.CoerceToDecimal(), (int)hour.CoerceToDecimal(), (int)minutes.CoerceToDecimal(), 0), // seconds = 0 FyI we do not have fractions in the result
                            "smalldatetime"
                        );
                    }
                }
                catch { }
            }
            
            return base.Reduce(parameters);
        }
    }
}
