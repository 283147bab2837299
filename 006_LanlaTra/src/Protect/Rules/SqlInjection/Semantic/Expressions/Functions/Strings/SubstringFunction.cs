/*
 * Folds SUBSTRING(string, start, length) into a string constant when all three arguments reduce to
 * constants and the requested range lies wholly inside the string; other cases fall back to the
 * base reduction.
 */
using System;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class SubstringFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "SUBSTRING";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 3
                && parameters.TryGetReduced(0, out StringConstantSqlExpression charExpression)
                && parameters.TryGetReduced(1, out NumberConstantSqlExpression startExpression)
                && parameters.TryGetReduced(2, out NumberConstantSqlExpression lengthExpression))

            {
                string input = charExpression.Value;
                decimal startValue = Math.Truncate(startExpression.CoerceToDecimal());
                decimal lengthValue = Math.Truncate(lengthExpression.CoerceToDecimal());
                // The bounds are checked on the decimals before casting so that the int casts
                // cannot overflow. A start below 1 or a negative length stays unreduced.
                if (startValue < 1 || startValue > int.MaxValue || lengthValue < 0 || lengthValue > int.MaxValue)
                {
                    return base.Reduce(parameters);
                }
                // The SQL start is 1-based. SUBSTRING('hello', 2, 3) gives start 1 and length 3,
                // ending at 4, which is within 5, so the result is 'ell'. A range that runs past
                // the end is not reduced.
                int start = (int)startValue - 1;
                int length = (int)lengthValue;
                if( start >= 0 && start < input.Length && length >= 0 && (length + start) >= 0 && (length + start) <= input.Length)
                {
                    string reduced = input.Substring(start, length);
                    return new StringConstantSqlExpression()
                    {
                        Value = reduced
                    };
                }
                
            }
            return base.Reduce(parameters);
        }
    }
}
