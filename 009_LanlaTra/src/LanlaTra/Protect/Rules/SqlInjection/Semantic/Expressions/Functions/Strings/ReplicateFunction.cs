/*
 * Reduces REPLICATE of a string constant and a number constant to the string repeated that many
 * times. A negative count yields a null constant. Counts outside the int range, and results longer
 * than MaximumLength, are left to the base reduction.
 */
using System;
using System.Text;

using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class ReplicateFunction : FunctionSqlExpression
    {
        // Longest non-max character string SQL Server produces; longer results are left unreduced.
        private const int MaximumLength = 8000;

        private string name = "REPLICATE";

        public override string FunctionName { get => this.name; set => this.name = value; }

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            const int expectedParameterCount = 2;

            if (parameters.Count == expectedParameterCount &&
                parameters.TryGetReduced(0, out StringConstantSqlExpression  reducedValue) &&
                parameters.TryGetReduced(1, out NumberConstantSqlExpression reducedNumber))
            {
                var stringValue = reducedValue.Value;
                // Fractional counts are truncated toward zero first. So 2.9 repeats twice, and
                // -0.5 becomes 0, which gives an empty string rather than null.
                var truncatedValue = Math.Truncate(reducedNumber.CoerceToDecimal());
                if (truncatedValue > int.MaxValue || truncatedValue < int.MinValue)
                {
                    return base.Reduce(parameters);
                }

                var numberValue = (int)truncatedValue;
                if (numberValue >= 0)
                {
                    // Dividing instead of multiplying keeps the check from overflowing an int. For
                    // "abc", 8000 / 3 = 2666, so 2666 copies (7998 characters) are built, while a
                    // count of 2667 stays unreduced.
                    if (stringValue.Length > 0 && numberValue > MaximumLength / stringValue.Length)
                    {
                        return base.Reduce(parameters);
                    }

                    var result = new StringBuilder();
                    // An empty string skips the loop and yields an empty result for any
                    // non-negative count.
                    for (var i = 0; stringValue.Length > 0 && i < numberValue; i++)
                    {
                        result.Append(stringValue);
                    }

                    return new StringConstantSqlExpression() { Value = result.ToString() };
                }
                else
                {
                    return new NullConstantSqlExpression();
                }
            }

            return base.Reduce(parameters);
        }
    }
}
