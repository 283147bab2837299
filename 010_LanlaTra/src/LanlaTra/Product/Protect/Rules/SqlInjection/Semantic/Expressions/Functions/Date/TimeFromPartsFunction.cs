/*
 * Turns TIMEFROMPARTS into a constant string of type "time". This happens only when there are
 * exactly five arguments and all of them reduce to numbers. Otherwise, or when the values are
 * rejected, it falls back to the base reduction.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Helpers;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class TimeFromPartsFunction: FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "TIMEFROMPARTS";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // 5 arguments: TIMEFROMPARTS(hour, minute, seconds, fractions, precision)
            if (parameters.Count == 5)
            {
                // Out-of-range parts make the int cast or the DateTime constructor throw, for
                // example hour 24 or minute 60. The empty catch sends these cases to the base
                // fallback.
                try
                {
                    if (parameters.TryGetReduced(0, out NumberConstantSqlExpression hour) &&
                        parameters.TryGetReduced(1, out NumberConstantSqlExpression minutes) &&
                        parameters.TryGetReduced(2, out NumberConstantSqlExpression seconds) &&
                        parameters.TryGetReduced(3, out NumberConstantSqlExpression fractions) &&
                        parameters.TryGetReduced(4, out NumberConstantSqlExpression precision))
                    {
                        // The date 1900-01-01 only carries the time, because the output uses just
                        // HH:mm:ss. Each part is cast to int, which drops fractions. For example,
                        // (14, 30, 5) gives "14:30:05".
                        var time = new System.DateTime(1900, 1, 1, (int)hour.CoerceToDecimal(), (int)minutes.CoerceToDecimal(), (int)seconds.CoerceToDecimal());
                        // The fractions and precision arguments are handed to the helper, which
                        // builds the suffix. If the helper declines them, no constant is returned
                        // and the base fallback is used.
                        if (DateFunctionsHelper.TryGetFractionalPart((int)fractions.CoerceToDecimal(), (int)precision.CoerceToDecimal(), out string fractionalPart))
                            return new StringConstantSqlExpression { Value =  $"{time:HH:mm:ss}{fractionalPart}", InferredDataType = "time" };
                    }
                }
                catch { }
            }

            return base.Reduce(parameters);
        }
    }
}
