using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions {
    /// <summary>
    /// Represents a condition that represents an AND operation between two expressions.
    /// </summary>
    public class AndCondition : ConditionSqlExpression {
        /// <summary>
        /// Gets or sets the name associated with this condition type.
        /// </summary>
        public override string ConditionName { get; set; } = "AND";

        /// <summary>
        /// Reduces this condition based on its given parameters.
        /// </summary>
        /// <param name="parameters">The parameters to use to determine how to reduce this condition.</param>
        /// <returns>The newly reduced condition with its given parameters.</returns>
        protected override SqlExpression Reduce(ConditionParameters parameters) {
            // The result starts true, so an empty parameter list reduces to the constant true.
            bool? result = true;

            for (int i = 0; i < parameters.Count; i++) {
                if (parameters.TryGetReduced<BooleanConstantSqlExpression>(i, out var left)) {
                    // Once any operand is the constant false, the result stays false no matter how
                    // many unknown operands there are.
                    result = left.Value ? result : false;
                } else {
                    // An operand that is not a boolean constant turns a pending true into unknown,
                    // but leaves false as false.
                    result = result == true ? null : result;
                }
            }

            if (result != null) {
                return new BooleanConstantSqlExpression() { Value = result.Value };
            }

            // When the outcome is unknown, reduction falls back to the base behavior and no
            // constant is produced.
            return base.Reduce(parameters);
        }
    }
}
