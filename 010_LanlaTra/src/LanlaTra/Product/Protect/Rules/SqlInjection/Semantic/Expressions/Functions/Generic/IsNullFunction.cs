/*
 * Folds ISNULL with one or two arguments when the first reduces to a constant. A non-NULL first
 * value is returned; otherwise the second is returned if it reduces to a constant. Returned
 * constants are clones without context, and every other case goes to the base class.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    /// <summary>
    /// More info at https://docs.microsoft.com/en-us/sql/t-sql/functions/isnull-transact-sql.
    /// </summary>
    public class IsNullFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "ISNULL";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count >= 1 && parameters.Count <= 2
                && parameters.TryGetReduced(0, out ConstantSqlExpression firstValue))
            {
                if (!(firstValue is NullConstantSqlExpression))
                {
                    return firstValue.CloneWithoutContext();
                }

                if (parameters.TryGetReduced(1, out ConstantSqlExpression secondValue))
                {
                    return secondValue.CloneWithoutContext();
                }
            }

            return base.Reduce(parameters);
        }
    }
}
