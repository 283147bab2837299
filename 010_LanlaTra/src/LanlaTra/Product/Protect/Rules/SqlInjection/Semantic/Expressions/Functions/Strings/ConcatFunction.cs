using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using System.Text;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class ConcatFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "CONCAT";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // With two or more constant arguments the call is folded to a string. Fewer arguments
            // go to the base reduction.
            if (parameters.Count >= 2)
            {
                var concatenation = new StringBuilder();

                for (var index = 0; index < parameters.Count; index++)
                {
                    // An argument that does not reduce to a constant leaves the call to the base
                    // reduction, since the joined result cannot be known.
                    if (!parameters.TryGetReduced(index, out ConstantSqlExpression constantSqlExpression))
                    {
                        return base.Reduce(parameters);
                    }

                    concatenation.Append(constantSqlExpression.GetStringValue());
                }

                return new StringConstantSqlExpression { Value = concatenation.ToString() };
            }

            return base.Reduce(parameters);
        }
    }
}
