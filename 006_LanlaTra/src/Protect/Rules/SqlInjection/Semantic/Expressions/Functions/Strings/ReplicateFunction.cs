/*
 * Folds REPLICATE(string, count) into a string constant by appending the input count times, after
 * truncating the count toward zero. A count outside the int range, or a result longer than
 * MaxReducedLength, stays unreduced. A negative count folds to NULL.
 */
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using System;
using System.Linq;
using System.Text;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class ReplicateFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "REPLICATE";

        // Largest non-max character string SQL Server handles; longer results are left unreduced.
        private const int MaxReducedLength = 8000;

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 2 && parameters.TryGetReduced(0, out StringConstantSqlExpression input) && parameters.TryGetReduced(1, out NumberConstantSqlExpression numberExpression))
            {
                string inputValue = input.Value;
                decimal truncatedValue = Math.Truncate(numberExpression.CoerceToDecimal());
                if (truncatedValue > int.MaxValue || truncatedValue < int.MinValue)
                {
                    return base.Reduce(parameters);
                }
                int numberValue = (int)truncatedValue;
                if (numberValue >= 0)
                {
                    // The product is computed as a long so that a large count cannot overflow int
                    // before the comparison; 'ab' with a count of 3 gives 6 characters, well under
                    // the limit.
                    if ((long)inputValue.Length * numberValue > MaxReducedLength)
                    {
                        return base.Reduce(parameters);
                    }
                    var builder = new StringBuilder();
                    // An empty input skips the loop, which gives an empty string for any
                    // non-negative count.
                    if (inputValue.Length > 0)
                    {
                        for (var i = 0; i < numberValue; i++)
                        {
                            builder.Append(inputValue);
                        }
                    }
                    return new StringConstantSqlExpression()
                    {
                        Value = builder.ToString()
                    };
                }
                // Negative counts fold to a NULL constant.
                return new NullConstantSqlExpression();
            }
            return base.Reduce(parameters);

        }
    }
}
