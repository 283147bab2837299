using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions {
    /// <summary>
    /// Represents an ISNULL condition.
    /// </summary>
    public class IsNullCondition : ConditionSqlExpression {
        /// <summary>
        /// Gets or sets the name associated with this condition type.
        /// </summary>
        public override string ConditionName { get; set; } = "ISNULL";

        /// <summary>
        /// Reduces this condition based on its given parameters.
        /// </summary>
        /// <param name="parameters">The parameters to use to determine how to reduce this condition.</param>
        /// <returns>The newly reduced condition with its given parameters.</returns>
        protected override SqlExpression Reduce(ConditionParameters parameters) {
            // Only a single argument is handled. Any other count is left to the base reduction.
            if (parameters.Count == 1) {
                // The null-constant check has to come first. If NullConstantSqlExpression counts
                // as a ConstantSqlExpression, the general constant check would otherwise reduce it
                // to false.
                if (parameters.TryGetReduced(0, out NullConstantSqlExpression leftExpr)) {
                    return new BooleanConstantSqlExpression() { Value = true };
                } else if (parameters.TryGetReduced(0, out ConstantSqlExpression rightExpr)) {
                    // Any other constant is known not to be null. Non-constant expressions stay
                    // unreduced.
                    return new BooleanConstantSqlExpression() { Value = false };
                }
            }

            return base.Reduce(parameters);
        }
    }
}
