/*
 * Folds an ASCII call on one string constant into an integer constant holding the UTF-16 code of
 * the string's first character. Any other call falls back to the base reduction.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class AsciiFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "ASCII";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 1 &&
                parameters.TryGetReduced<StringConstantSqlExpression>(0, out StringConstantSqlExpression input))
            {
                string str = input.Value;
                // An empty string has no first character, so it also falls back to the base
                // reduction.
                if (str.Length >= 1)
                {
                    return new IntegerConstantSqlExpression
                    {
                        Value = str[0]
                    };
                }
            }

            return base.Reduce(parameters);
        }
    }
}
