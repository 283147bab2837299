/*
 * Folds ISNULL with one or two arguments into a context-free copy of a constant: the first
 * argument when it is not NULL, otherwise the second.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    using Constants;
    /// <summary>
    /// ISNULL SQL functions.
    /// </summary>
    public class IsNullFunction : FunctionSqlExpression
    {
        /// <inheritdoc />
        public override string FunctionName { get; set; } = "ISNULL";

        /// <inheritdoc />
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // Other argument counts, a non-constant first argument, or a NULL first argument whose
            // second does not reduce to a constant all fall back to the base reduction.
            if (parameters.Count >= 1 && parameters.Count <= 2)
            {
                if (parameters.TryGetReduced(0, out ConstantSqlExpression first))
                {
                    if (first is NullConstantSqlExpression == false)
                    {
                        // For example, ISNULL('a', 'b') gives 'a' without the second argument ever
                        // being reduced.
                        return first.CloneWithoutContext();
                    }
                    else
                    {
                        if (parameters.TryGetReduced(1, out ConstantSqlExpression second))
                        {
                            return second.CloneWithoutContext();
                        }
                    }
                }
            }

            return base.Reduce(parameters);
        }
    }
}
