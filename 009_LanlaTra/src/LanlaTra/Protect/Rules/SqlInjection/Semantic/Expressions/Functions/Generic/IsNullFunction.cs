using System;
using System.Linq;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    /// <summary>
    /// Reduces ISNULL(check, replacement) with one or two arguments when the first reduces to a
    /// constant.
    /// </summary>
    public class IsNullFunction : FunctionSqlExpression
    {
        private string _functionName = "ISNULL";

        public override string FunctionName
        {
            get { return _functionName; }
            set { _functionName = value; }
        }

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // Other argument counts are left to the base reduction.
            if (parameters.Count >= 1 && parameters.Count <= 2)
            {
                // Try to reduce by validating the first parameter
                ConstantSqlExpression arg;
                if (parameters.TryGetReduced<ConstantSqlExpression>(0, out arg))
                {
                    if (arg is NullConstantSqlExpression)
                    {
                        // Return the second parameter
                        ConstantSqlExpression valueArg;
                        if (parameters.TryGetReduced<ConstantSqlExpression>(1, out valueArg))
                        {
                            // Results are cloned without context so the returned constant is not
                            // tied to its argument's context.
                            return valueArg.CloneWithoutContext();
                        }

                        // With a null first argument and no constant second argument the call is
                        // left to the base reduction.
                        return base.Reduce(parameters);
                    }

                    // A non-null first argument is returned as is, whatever the second argument
                    // is.
                    return arg.CloneWithoutContext();
                }
            }

            return base.Reduce(parameters);
        }
    }
}
