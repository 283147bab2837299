/*
 * Reduces REVERSE of one string constant to a string constant with its characters in reverse
 * order; any other argument shape defers to the base reduction.
 */
using System.Linq;

using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class ReverseFunction : FunctionSqlExpression
    {
        private string name = "REVERSE";

        public override string FunctionName { get => this.name; set => this.name = value; }

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            const int expectedParameterCount = 1;

            if (parameters.Count == expectedParameterCount &&
                parameters.TryGetReduced(0, out StringConstantSqlExpression  reducedValue))
            {
                // Enumerable.Reverse works on individual UTF-16 chars, so "abc" becomes "cba".
                var result = new string(reducedValue.Value.Reverse().ToArray());
                return new StringConstantSqlExpression() { Value = result };
            }

            return base.Reduce(parameters);
        }
    }
}
