/*
 * Folds COALESCE by scanning its arguments left to right and returning the first one that reduces
 * to a non-NULL constant.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    using Constants;

    /// <summary>
    /// COALESCE SQL Function.
    /// </summary>
    public class CoalesceFunction : FunctionSqlExpression
    {
        /// <inheritdoc />
        public override string FunctionName { get; set; } = "COALESCE";

        /// <inheritdoc />
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count > 0)
            {
                for (var index = 0; index < parameters.Count; index++)
                {
                    // An argument that does not reduce to a constant ends the scan and defers to
                    // the base reduction, because its value is not known. COALESCE(NULL, 'x')
                    // gives 'x', while an unreducible second argument stops the fold before 'x' is
                    // reached.
                    if (parameters.TryGetReduced(index, out ConstantSqlExpression argument) == true)
                    {
                        if (argument is NullConstantSqlExpression)
                        {
                            continue;
                        }

                        return argument;
                    }

                    return base.Reduce(parameters);
                }

                // Reached when every argument is NULL, so the result is NULL.
                return new NullConstantSqlExpression();
            }

            // A call with no arguments is not folded.
            return base.Reduce(parameters);
        }
    }
}
