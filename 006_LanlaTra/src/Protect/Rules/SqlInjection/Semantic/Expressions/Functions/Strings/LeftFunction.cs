/*
 * Folds a LEFT call on a string constant and an integer constant into a string constant holding
 * the string's first characters. Other calls fall back to the base reduction.
 */
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class LeftFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "LEFT";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 2 &&
                parameters.TryGetReduced<StringConstantSqlExpression>(0, out StringConstantSqlExpression str) &&
                parameters.TryGetReduced<IntegerConstantSqlExpression>(1, out IntegerConstantSqlExpression length))
            {
                string input = str.Value;
                int len = (int)length.Value;
                // Only a length strictly between zero and the string length is folded: 'abcd' with
                // 2 gives 'ab', while 0, a negative length, or 4 and above fall back to the base
                // reduction.
                if (len > 0 && len < input.Length)
                {
                    string substr = input.Substring(0, len);
                    return new StringConstantSqlExpression
                    {
                        Value = substr
                    };
                }
            }

            return base.Reduce(parameters);
        }
    }
}
