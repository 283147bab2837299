/*
 * Reduces RTRIM of one string constant to the same text without trailing white space; anything
 * else defers to the base reduction.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class RtrimFunction : FunctionSqlExpression
    {
        private string name = "RTRIM";

        public override string FunctionName { get => this.name; set => this.name = value; }

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            const int expectedParameterCount = 1;

            if (parameters.Count == expectedParameterCount &&
                parameters.TryGetReduced(0, out StringConstantSqlExpression reducedValue))
            {
                // TrimEnd with no arguments strips all trailing Unicode white space, so "a \t"
                // becomes "a".
                var result = reducedValue.Value.TrimEnd();
                return new StringConstantSqlExpression() { Value = result };
            }

            return base.Reduce(parameters);
        }
    }
}
