/*
 * Reduces LOWER of exactly one string constant to a lowercased string constant; any other argument
 * count or type defers to the base reduction.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    //https://docs.microsoft.com/en-us/sql/t-sql/functions/lower-transact-sql?view=sql-server-2017
    public class LowerFunction : FunctionSqlExpression
    {
        private string name = "LOWER";

        public override string FunctionName { get => this.name; set => this.name = value; }

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            const int expectedParameterCount = 1;

            // Folding uses ToLowerInvariant, so the result does not depend on the current culture
            // of the host.
            if (parameters.Count == expectedParameterCount &&
                parameters.TryGetReduced(0, out StringConstantSqlExpression reducedValue))
            {
                // The text is returned in lower case, detached from its context.
                return new StringConstantSqlExpression { Value = reducedValue.Value.ToLowerInvariant() };
            }

            return base.Reduce(parameters);
        }
    }
}
