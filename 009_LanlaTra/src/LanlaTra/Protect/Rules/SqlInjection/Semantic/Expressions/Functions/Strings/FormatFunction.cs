/*
 * Folds a FORMAT call with constant arguments into a string constant. Reduce chooses a case from
 * the reduced type of the first argument. A number with a string pattern goes to Format, which
 * fills '#' placeholders with the number's characters. A string first argument is returned as it
 * is, and any other shape goes to the base reduction.
 */
using System.Globalization;
using System.Linq;
using System.Text;

using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class FormatFunction : FunctionSqlExpression
    {
        private string name = "FORMAT";

        public override string FunctionName { get => this.name; set => this.name = value; }

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            const int expectedParameterCount = 2;

            if (parameters.Count == expectedParameterCount &&
                parameters.TryGetReduced(0, out NumberConstantSqlExpression reducedValue))
            {
                var stringValue = reducedValue.GetStringValue();
                // If the second argument is not a string constant, the result stays the number's
                // own text from GetStringValue.
                if (parameters.TryGetReduced(1, out StringConstantSqlExpression reducedFormat))
                {
                    stringValue = this.Format(reducedValue.CoerceToDecimal(), reducedFormat.Value);
                }

                return new StringConstantSqlExpression() { Value = stringValue };
            }

            if (parameters.Count == expectedParameterCount &&
                parameters.TryGetReduced(0, out StringConstantSqlExpression reducedString))
            {
                // The format argument is ignored here, so a string value passes through unchanged.
                return new StringConstantSqlExpression() { Value = reducedString.Value };
            }

            return base.Reduce(parameters);
        }

        private string Format(decimal value, string format)
        {
            char placeholder = '#';
            var stringValue = value.ToString(CultureInfo.InvariantCulture);
            var result = new StringBuilder();

            // j points at the next character of the invariant number text, and each '#' consumes
            // one of them. Once those characters run out, '#' is copied literally, and any
            // characters left unused are dropped. For example, 1234.5 with "##-##" gives "12-34",
            // and 12 with "###" gives "12#".
            for (int i = 0, j = 0; i < format.ToCharArray().Length; i++)
            {
                char current = format.ToCharArray()[i];
                if (current == placeholder && j < stringValue.Length)
                {
                    result.Append(stringValue[j]);
                    j++;
                }
                else
                {
                    result.Append(current);
                }
            }

            return result.ToString();
        }
    }
}
