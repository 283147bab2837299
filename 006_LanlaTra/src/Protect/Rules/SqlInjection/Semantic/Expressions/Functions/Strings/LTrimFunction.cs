/*
 * Folds an LTRIM call on one string constant into a string constant with its leading whitespace
 * removed. Other calls fall back to the base reduction.
 */
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class LTrimFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "LTRIM";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 1 &&
                parameters.TryGetReduced<StringConstantSqlExpression>(0, out StringConstantSqlExpression str))
            {
                string input = str.Value;
                // TrimStart with no arguments removes every kind of leading whitespace, not only
                // spaces, so a tab followed by a space and 'x' becomes 'x'.
                return new StringConstantSqlExpression
                {
                    Value = input.TrimStart()
                };
            }

            return base.Reduce(parameters);
        }
    }
}
