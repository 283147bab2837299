using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class LowerFunction : FunctionSqlExpression
    {
        /// <summary>
        /// A string constant is reduced to its lower-case form.
        /// </summary>
        public override string FunctionName { get; set; } = "LOWER";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 1 &&
                parameters.TryGetReduced<StringConstantSqlExpression>(0, out StringConstantSqlExpression str))
            {
                // The new constant drops the argument's context so that the caller's context can be
                // applied to it.
                return new StringConstantSqlExpression { Value = str.Value.ToLowerInvariant() };
            }

            return base.Reduce(parameters);
        }
    }
}
