/*
 * Reduces RIGHT, given a string constant and an integer constant, to the last n characters of the
 * string as a string constant; other argument shapes go to the base reduction.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class RightFunction : FunctionSqlExpression
    {
        private string name = "RIGHT";

        public override string FunctionName { get => this.name; set => this.name = value; }

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            const int expectedParameterCount = 2;

            if (parameters.Count == expectedParameterCount &&
                parameters.TryGetReduced(0, out StringConstantSqlExpression reducedValue) &&
                parameters.TryGetReduced(1, out IntegerConstantSqlExpression reducedNumber))
            {
                var stringValue = reducedValue.Value;
                var numberValue = (int)reducedNumber.Value;
                // Folding needs 0 < n < length. Substring from length - n keeps the tail, so
                // "abcde" with 2 starts at index 3 and gives "de". Zero, negative counts and
                // counts of the full length or more stay unreduced.
                if (numberValue > 0 && numberValue < stringValue.Length)
                {
                    var result = stringValue.Substring(stringValue.Length - numberValue);
                    return new StringConstantSqlExpression() { Value = result };
                }
            }

            return base.Reduce(parameters);
        }
    }
}
