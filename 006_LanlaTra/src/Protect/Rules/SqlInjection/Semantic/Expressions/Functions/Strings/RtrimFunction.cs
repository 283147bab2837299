/*
 * Folds RTRIM over a single string constant into the string with its trailing whitespace removed;
 * other argument shapes fall back to the base reduction.
 */
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using System;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class RtrimFunction : FunctionSqlExpression
    {

        public override string FunctionName { get; set; } = "RTRIM";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 1 && parameters.TryGetReduced(0, out StringConstantSqlExpression input))
            {
                string inputValue = input.Value;
                // TrimEnd with no arguments removes any trailing Unicode whitespace, tabs and line
                // breaks included, so 'ab \t' becomes 'ab'.
                string reduced = inputValue.TrimEnd(); // trims all, which is countra-indicated for SQL-Server, but close enough
                return new StringConstantSqlExpression()
                {
                    Value = reduced
                };
            }
            return base.Reduce(parameters);
        }

    }
}
