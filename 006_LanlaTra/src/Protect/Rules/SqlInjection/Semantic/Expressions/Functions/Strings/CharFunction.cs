/*
 * Folds a CHAR call on one numeric constant into a one-character string constant, or into a null
 * constant when the truncated value lies outside 0 to 255. Other calls fall back to the base
 * reduction.
 */
using System;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class CharFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "CHAR";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 1 &&
                parameters.TryGetReduced<NumberConstantSqlExpression>(0, out NumberConstantSqlExpression number))
            {
                // Truncation drops the fraction toward zero, so 65.9 becomes 65 and -0.5 becomes
                // 0, which is still in range.
                decimal coerced = Math.Truncate(number.CoerceToDecimal());
                if (coerced >= 0 && coerced <= 255)
                {
                    return new StringConstantSqlExpression
                    {
                        Value = ((char) coerced).ToString() ?? ""
                    };
                }

                return new NullConstantSqlExpression();
            }

            return base.Reduce(parameters);
        }
    }
}
