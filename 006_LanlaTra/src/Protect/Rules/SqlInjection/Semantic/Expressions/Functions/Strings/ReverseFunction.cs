/*
 * Folds REVERSE over a single string constant into the reversed string; other argument shapes fall
 * back to the base reduction.
 */
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using System;
using System.Linq;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class ReverseFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "REVERSE";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 1 && parameters.TryGetReduced(0, out StringConstantSqlExpression input))
            {
                string inputValue = input.Value;

                // Reverses the UTF-16 char values one by one, so 'abc' becomes 'cba' and an empty
                // string stays empty.
                string reduced = new string(inputValue.Reverse().ToArray());
                return new StringConstantSqlExpression()
                {
                    Value = reduced
                };
            }
            return base.Reduce(parameters);
        }
    }
}
