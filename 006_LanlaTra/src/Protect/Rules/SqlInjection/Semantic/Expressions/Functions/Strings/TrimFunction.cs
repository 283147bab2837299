/*
 * Folds one-argument TRIM calls whose argument reduces to a constant. The string case is checked
 * before the NULL case, and anything else goes to the base reduction.
 */
using System;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    // TRIM	   Removes leading and trailing blanks or unicode whitespace. Returns NULL if the arg is a NULL literal.

    public class TrimFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "TRIM";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 1)
            {
                if (parameters.TryGetReduced(0, out StringConstantSqlExpression input))
                {
                    string inputValue = input.Value;
                    // string.Trim() with no arguments strips all Unicode whitespace at both ends,
                    // so ' a b\n' becomes 'a b'.
                    string reduced = inputValue.Trim();
                    return new StringConstantSqlExpression()
                    {
                        Value = reduced
                    };
                }

                if (parameters.TryGetReduced(0, out NullConstantSqlExpression inputNull))
                {
                    return new NullConstantSqlExpression();
                }
            }
            return base.Reduce(parameters);
        }

    }
}
