/*
 * Folds CAST through the shared conversion code, always with style 0, when argument 0 reduces to a
 * constant and argument 1 to a data type. If both arguments reduce but no conversion applies, the
 * call becomes an unknown expression carrying the input's context. Otherwise the base reduction
 * handles it.
 */
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions;
    using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

    public class CastFunction : BaseConvertFunction
    {
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.TryGetReduced(0, out ConstantSqlExpression inputExpression)
                && parameters.TryGetReduced(1, out DataTypeConstantSqlExpression dataTypeExpression))
            {
                if (TryReduce(dataTypeExpression, inputExpression, out SqlExpression reducedExpression))
                {
                    return reducedExpression;
                }

                return new UnknownSqlExpression
                {
                    Context = inputExpression.Context
                };
            }

            return base.Reduce(parameters);
        }

        /// <inheritdoc />
        public override string FunctionName { get; set; } = "CAST";
    }
}
