/*
 * Reduces LEN of one string constant to an integer constant holding its length; anything else
 * defers to the base reduction.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class LenFunction : FunctionSqlExpression
    {
        private string name = "LEN";

        public override string FunctionName { get => this.name; set => this.name = value; }

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            const int expectedParameterCount = 1;

            if (parameters.Count == expectedParameterCount &&
                parameters.TryGetReduced(0, out StringConstantSqlExpression reducedValue))
            {
                // Length counts UTF-16 code units and includes trailing spaces, so "ab " yields 3.
                var result = reducedValue.Value.Length;
                return new IntegerConstantSqlExpression() { Value = result };
            }

            return base.Reduce(parameters);
        }
    }
}
