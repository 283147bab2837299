/*
 * Folds a SQL CONCAT call into one string constant when every argument reduces to a constant. Each
 * constant's string form is appended in argument order.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
    using System.Text;

    public class ConcatFunction : FunctionSqlExpression
    {
        private string functionName = "CONCAT";
        public override string FunctionName
        {
            get
            {
                return this.functionName;
            }
            set
            {
                this.functionName = value;
            }
        }

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // Calls with fewer than two arguments are never folded here and go straight to the
            // base reduction.
            if (parameters.Count >= 2)
            {
                StringBuilder builder = new StringBuilder();
                for (int k = 0; k < parameters.Count; k++)
                {
                    // An argument that is not a constant leaves the call to the base reduction;
                    // CONCAT('a', 1) gives "a1".
                    if (parameters.TryGetReduced(k, out ConstantSqlExpression constantParam) == true)
                    {
                        builder.Append(constantParam.GetStringValue());
                    }
                    else
                    {
                        // Returning here discards the text built so far. The whole call is reduced
                        // by the base logic, not just the one non-constant argument.
                        return base.Reduce(parameters);
                    }
                }

                // For example, CONCAT('x', 'y', 'z') walks the loop three times and yields the
                // constant "xyz".
                return new StringConstantSqlExpression()
                {
                    Value = builder.ToString(),
                };
            }

            return base.Reduce(parameters);
        }
    }
}
