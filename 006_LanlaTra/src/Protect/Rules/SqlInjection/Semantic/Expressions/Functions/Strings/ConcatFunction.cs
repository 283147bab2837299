/*
 * Folds a CONCAT call of two or more arguments into one string constant when every argument
 * reduces to a constant. A call with fewer than two arguments, or with any argument that does not
 * reduce to a constant, falls back to the base reduction.
 */
using System.Linq;
using System.Text;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class ConcatFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "CONCAT";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count >= 2)
            {
                var sb = new StringBuilder();
                for (int i = 0; i < parameters.Count; i++)
                {
                    // A non-constant argument leaves the call unreduced, since the joined
                    // result cannot be known.
                    if (parameters.TryGetReduced<ConstantSqlExpression>(i,
                        out ConstantSqlExpression constant))
                    {
                        // Each argument adds its own string value in turn, so the joined text
                        // keeps the order of the arguments.
                        sb.Append(constant.GetStringValue());
                    }
                    else
                    {
                        return base.Reduce(parameters);
                    }
                }

                return new StringConstantSqlExpression
                {
                    Value = sb.ToString()
                };
            }

            return base.Reduce(parameters);
        }
    }
}
