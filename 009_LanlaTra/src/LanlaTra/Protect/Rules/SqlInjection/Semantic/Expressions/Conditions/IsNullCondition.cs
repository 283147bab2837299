/*
 * Reduces a one-operand ISNULL test. A reduced null constant gives a true literal, and any other
 * reduced constant gives false; anything else, including a different operand count, goes to the
 * base reduction.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions
{
    using Constants;

    /// <inheritdoc cref="ConditionSqlExpression" />
    public class IsNullCondition : ConditionSqlExpression
    {
        public override string ConditionName { get; set; } = "ISNULL";

        /// <inheritdoc />
        protected override SqlExpression Reduce(ConditionParameters parameters)
        {
            if (parameters.Count is 1)
            {
                // This is tested before the general constant case, so a null literal yields true
                // rather than false.
                if (parameters.TryGetReduced(0, out NullConstantSqlExpression _))
                {
                    return new BooleanConstantSqlExpression
                    {
                        Value = true,
                    };
                }

                if (parameters.TryGetReduced(0, out ConstantSqlExpression _))
                {
                    return new BooleanConstantSqlExpression
                    {
                        Value = false,
                    };
                }
            }

            return base.Reduce(parameters);
        }
    }
}
