/*
 * Folds a two-argument FORMAT call into a string constant. A numeric first argument becomes its
 * own string value, or, when the second argument is a string constant, is laid into that pattern
 * by Format. A string first argument keeps its value in a new string constant. Other calls fall
 * back to the base reduction.
 */
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using System.Globalization;
using System.Text;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class FormatFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "FORMAT";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 2)
            {
                if (parameters.TryGetReduced<NumberConstantSqlExpression>(0, out NumberConstantSqlExpression input))
                {
                    // Without a string-constant pattern, the number is still folded, to its plain
                    // string value.
                    string value = input.GetStringValue();
                    if (parameters.TryGetReduced<StringConstantSqlExpression>(1, out StringConstantSqlExpression format))
                    {
                        value = Format(input.CoerceToDecimal(), format.Value);
                    }

                    return new StringConstantSqlExpression
                    {
                        Value = value
                    };
                }
                else if (parameters.TryGetReduced<StringConstantSqlExpression>(0, out StringConstantSqlExpression stringInput))
                {
                    return new StringConstantSqlExpression 
                    {
                        Value = stringInput.Value
                    };
                }
            }

            return base.Reduce(parameters);
        }

        /// <summary>
        /// Walks the pattern and replaces each '#' with the next character of the number's
        /// invariant-culture text, copying other characters as they are. After the digits run out,
        /// any remaining '#' is copied literally, and unused digits are dropped. For example, 1234
        /// with '#-##' gives '1-23', and 12 with '###' gives '12#'.
        /// </summary>
        private string Format(decimal input, string format)
        {
            var sb = new StringBuilder();
            string inputStr = input.ToString(CultureInfo.InvariantCulture);
            int offset = 0;
            foreach (char c in format.ToCharArray())
            {
                if (c == '#' && offset < inputStr.Length)
                {
                    sb.Append(inputStr[offset]);
                    offset++;
                }
                else
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }
    }
}
