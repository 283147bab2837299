/*
 * Folds an SQL OR using three-valued logic over its reduced children, giving a boolean literal
 * when the outcome is certain.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions
{
    using Constants;

    /// <inheritdoc cref="ConditionSqlExpression" />
    public class OrCondition : ConditionSqlExpression
    {
        public override string ConditionName { get; set; } = "OR";

        /// <inheritdoc />
        protected override SqlExpression Reduce(ConditionParameters parameters)
        {
            bool? result = false;

            for (var i = 0; i < parameters.Count; i++)
            {
                // Any true child makes the result true, and it stays true. A non-boolean child
                // makes it unknown unless it is already true. So (false, x, true) goes false,
                // null, true, while (false, x) ends null and goes to the base reduction. No
                // children gives false.
                result = parameters.TryGetReduced(i, out BooleanConstantSqlExpression boolean)
                    ? boolean.Value ? true : result
                    : result is true
                        ? result
                        : null;
            }

            if (result.HasValue)
            {
                return new BooleanConstantSqlExpression
                {
                    Value = result.Value,
                };
            }

            return base.Reduce(parameters);
        }
    }
}
