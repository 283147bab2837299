namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants {
    /// <summary>
    /// Represents a variable reference expression.
    /// </summary>
    public class VariableReferenceConstantSqlExpression : ConstantSqlExpression {
        /// <summary>
        /// Gets or sets the reference name of the variable for the current expression.
        /// </summary>
        public string ReferenceName { get; set; }

        /// <summary>
        /// Gets the string value of this expression.
        /// </summary>
        /// <returns>The string value of this expression.</returns>
        public override string GetStringValue() { return ReferenceName; }

        /// <summary>
        /// Creates a new instance of this variable expression without any of its outer context.
        /// </summary>
        /// <returns>A new instance of this variable expression without any outer context.</returns>
        public override ConstantSqlExpression CloneWithoutContext() {
            // The clone keeps only the name. The variable is never resolved to a value here, so
            // GetStringValue returns the name itself.
            return new VariableReferenceConstantSqlExpression() { ReferenceName = ReferenceName };
        }
    }
}
