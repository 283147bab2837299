/*
 * Folds RIGHT(string, n) into the last n characters when the arguments reduce to a string constant
 * and an integer constant; anything else falls back to the base reduction.
 */
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class RightFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "RIGHT";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 2 && parameters.TryGetReduced(0, out StringConstantSqlExpression input) && parameters.TryGetReduced(1, out IntegerConstantSqlExpression integer))
            {
                string inputValue = input.Value;
                int length = (int)integer.Value;
                // Only a length strictly between zero and the string length is reduced.
                // RIGHT('hello', 2) gives 'lo', while 0, a negative length, or 5 and up leave the
                // call to the base reduction.
                if (length > 0 && length < inputValue.Length)
                {
                    string reduced = inputValue.Substring(inputValue.Length - length);
                    return new StringConstantSqlExpression
                    {
                        Value = reduced
                    };
                }
            }
            return base.Reduce(parameters);

        }
    }
}
