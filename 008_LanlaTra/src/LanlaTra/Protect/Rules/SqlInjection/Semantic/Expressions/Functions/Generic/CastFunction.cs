/*
 * Folds a CAST into the converted constant when its input and its target type both reduce to
 * constants, using the shared BaseConvertFunction conversion with style 0.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    using Constants;
    /// <summary>
    /// CAST SQL functions.
    /// </summary>
    public class CastFunction : BaseConvertFunction
    {
        /// <inheritdoc />
        public override string FunctionName { get; set; } = "CAST";

        /// <inheritdoc />
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // The input sits at position 0 and the data type at position 1. If either one does not
            // reduce, the call falls back to the base reduction.
            if (parameters.TryGetReduced(0, out ConstantSqlExpression inputExpression) == true
                    && parameters.TryGetReduced(1, out DataTypeConstantSqlExpression castType) == true)
            {
                if (TryReduce(castType, inputExpression, out var result) == true)
                {
                    return result;
                }
                else
                {
                    // A reducible pair whose input cannot be converted yields an unknown
                    // expression that keeps the input's context.
                    return new UnknownSqlExpression {Context = inputExpression.Context};
                }
            }

            return base.Reduce(parameters);
        }
    }
}
