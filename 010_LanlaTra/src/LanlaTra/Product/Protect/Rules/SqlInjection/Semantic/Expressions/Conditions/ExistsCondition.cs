namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions {
    /// <summary>
    /// Represtents an EXISTS condition.
    /// </summary>
    public class ExistsCondition : ConditionSqlExpression {
        /// <summary>
        /// Gets or sets the name associated with this condition type.
        /// </summary>
        public override string ConditionName { get; set; } = "EXISTS";

        /// <summary>
        /// Gets the expression node to search for EXISTS.
        /// </summary>
        public SqlExpression SearchQuery { get; set; }

        /// <summary>
        /// Adds the provided SQL expression to this node.
        /// </summary>
        /// <param name="expression">The SQL expression to add to this node.</param>
        public override void AddExpression(SqlExpression expression) {
            // Only the first added expression becomes SearchQuery. Later expressions still go into
            // Expressions but do not replace it.
            if (SearchQuery == null) {
                SearchQuery = expression;
            }

            base.AddExpression(expression);
        }
    }
}
