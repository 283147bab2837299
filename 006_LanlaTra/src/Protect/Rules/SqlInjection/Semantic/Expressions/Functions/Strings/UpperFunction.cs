/*
 * Folds UPPER over a single string constant into its upper-cased form using invariant-culture
 * rules, so the result does not depend on the current culture; other argument shapes fall back to
 * the base reduction.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class UpperFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "UPPER";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 1 && parameters.TryGetReduced(0, out StringConstantSqlExpression input))
            {
                return new StringConstantSqlExpression { Value = input.Value.ToUpperInvariant() };
            }
            return base.Reduce(parameters);
        }

    }
}
