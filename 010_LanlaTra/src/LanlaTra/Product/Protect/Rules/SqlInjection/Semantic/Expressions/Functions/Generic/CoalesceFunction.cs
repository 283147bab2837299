using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    /// <summary>
    /// More info at https://docs.microsoft.com/en-us/sql/t-sql/language-elements/coalesce-transact-sql.
    /// </summary>
    public class CoalesceFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "COALESCE";

        /// <summary>
        /// Scans arguments left to right and returns the first one that reduces to a non-null
        /// constant. An argument before it that does not reduce to a constant leaves the call to
        /// the base class. If every argument is NULL, the result is a NULL constant. With no
        /// arguments, the base class handles the call.
        /// </summary>
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count > 0)
            {
                for (var i = 0; i < parameters.Count; i++)
                {
                    if (!parameters.TryGetReduced(i, out ConstantSqlExpression value))
                    {
                        return base.Reduce(parameters);
                    }

                    if (!(value is NullConstantSqlExpression))
                    {
                        return value;
                    }
                }

                // Every argument was NULL.
                return new NullConstantSqlExpression();
            }

            return base.Reduce(parameters);
        }
    }
}
