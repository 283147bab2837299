/*
 * Folds a LEN call on one string constant into an integer constant holding its length. Other calls
 * fall back to the base reduction.
 */
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class LenFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "LEN";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 1 &&
                parameters.TryGetReduced<StringConstantSqlExpression>(0, out StringConstantSqlExpression str))
            {
                string input = str.Value;
                // The count is in UTF-16 code units and keeps trailing spaces, so 'ab ' gives 3,
                // and a character outside the basic plane counts as 2.
                return new IntegerConstantSqlExpression
                {
                    Value = input.Length
                };
            }

            return base.Reduce(parameters);
        }
    }
}
