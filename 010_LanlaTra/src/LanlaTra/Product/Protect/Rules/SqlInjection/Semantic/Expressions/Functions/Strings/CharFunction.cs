/*
 * Folds a one-argument CHAR call whose argument reduces to a number constant into a one-character
 * string constant; other calls go to the base reduction.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using System;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class CharFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "CHAR";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 1 && parameters.TryGetReduced(0, out NumberConstantSqlExpression numberConstant))
            {
                // The fraction is dropped toward zero, so 65.9 gives 65 and folds to "A", while
                // -0.5 gives zero and stays in range.
                var value = Math.Truncate(numberConstant.CoerceToDecimal());

                // Values outside 0..255 fold to a null constant instead of a character.
                if (value < 0)
                {
                    return new NullConstantSqlExpression();
                }

                if (value > 255)
                {
                    return new NullConstantSqlExpression();
                }

                // The value is within 0..255 here, so the cast gives exactly one character.
                return new StringConstantSqlExpression { Value = ((char)value).ToString() ?? "" };
            }

            return base.Reduce(parameters);
        }
    }
}
