/*
 * Folds SPACE(n) into a string of n spaces when n is a numeric constant, truncated toward zero. A
 * negative n folds to NULL, and an n larger than MaxReducedLength stays unreduced.
 */
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using System;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class SpaceFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "SPACE";

        // Largest non-max character string SQL Server handles; longer results are left unreduced.
        private const int MaxReducedLength = 8000;

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 1 && parameters.TryGetReduced(0, out NumberConstantSqlExpression numberExpression))
            {
                decimal truncatedValue = Math.Truncate(numberExpression.CoerceToDecimal());
                // Clamps before the int cast so that a huge decimal cannot overflow it. Anything
                // above the limit becomes the limit plus one and any negative value becomes -1, so
                // only 0 to 8000 remain as real lengths; SPACE(3.9) gives three spaces.
                int numberValue = truncatedValue > MaxReducedLength ? MaxReducedLength + 1 : truncatedValue < 0 ? -1 : (int)truncatedValue;
                if (numberValue >= 0)
                {
                    if (numberValue > MaxReducedLength)
                    {
                        return base.Reduce(parameters);
                    }
                    var value = new string(' ', numberValue);
                    return new StringConstantSqlExpression()
                    {
                        Value = value
                    };
                }
                return new NullConstantSqlExpression();
            }
            return base.Reduce(parameters);
        }
    }
}
