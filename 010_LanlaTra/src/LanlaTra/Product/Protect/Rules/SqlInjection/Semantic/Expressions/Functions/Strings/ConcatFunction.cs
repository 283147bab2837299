using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using System.Text;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class ConcatFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "CONCAT";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // With two or more arguments the call is always folded to a string. Fewer arguments go
            // to the base reduction.
            if (parameters.Count >= 2)
            {
                var concatenation = new StringBuilder();

                for (var index = 0; index < parameters.Count; index++)
                {
                    // Arguments that do not reduce to a constant are skipped. For example,
                    // CONCAT('a', col, 'b') folds to "ab".
                    if (!parameters.TryGetReduced(index, out ConstantSqlExpression constantSqlExpression))
                    {
                        continue;
                    }

                    concatenation.Append(constantSqlExpression.GetStringValue());
                }

                return new StringConstantSqlExpression { Value = concatenation.ToString() };
            }

            return base.Reduce(parameters);
        }
    }
}
