/*
 * Reduces LTRIM of exactly one string constant to a new string constant without leading white
 * space; any other argument shape is left to the base reduction.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class LTrimFunction : FunctionSqlExpression
    {
        private string name = "LTRIM";

        public override string FunctionName { get => this.name; set => this.name = value; }

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            const int expectedParameterCount = 1;

            if (parameters.Count == expectedParameterCount &&
                parameters.TryGetReduced(0, out StringConstantSqlExpression reducedValue))
            {
                // A TrimStart call with no arguments strips every leading Unicode white-space
                // character, not only spaces, so "\t a" becomes "a".
                var result = reducedValue.Value.TrimStart();
                return new StringConstantSqlExpression() { Value = result };
            }

            return base.Reduce(parameters);
        }
    }
}
