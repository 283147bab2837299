namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions
{
    /// <summary>
    /// Base class for all constant values.
    /// </summary>
    public abstract class ConstantSqlExpression : SqlExpression
    {
        /// <summary>
        /// Gets the type specific string value.
        /// </summary>
        /// <returns>String value of the constant.</returns>
        public abstract string GetStringValue();

        /// <summary>
        /// Clones the constant SQL expression without its context.
        /// Used for global variable replacements.
        /// </summary>
        /// <returns>Cloned ConstantSqlExpression with underlying data, but empty context.</returns>
        public abstract ConstantSqlExpression CloneWithoutContext();

        /// <inheritdoc />
        public override SqlExpression Reduce()
        {
            // A constant is already fully reduced.
            return this;
        }

        public override string ToString()
        {
            // Shows the source text of the constant, so a Context must have been set before this
            // is called.
            return "<" + Context.Text + ">";
        }
    }
}
