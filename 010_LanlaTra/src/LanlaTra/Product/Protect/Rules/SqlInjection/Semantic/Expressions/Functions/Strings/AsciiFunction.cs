/*
 * Folds a one-argument ASCII call on a constant string into an integer constant holding the code
 * of its first character; other calls use the base reduction.
 */
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class AsciiFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "ASCII";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 1 && parameters.TryGetReduced(0, out StringConstantSqlExpression stringConstant))
            {
                // An empty string is left unfolded, so it reaches the base reduction.
                if (stringConstant.Value.Length >= 1)
                {
                    return new IntegerConstantSqlExpression {Value = stringConstant.Value[0]};
                }
            }

            return base.Reduce(parameters);
        }
    }
}
