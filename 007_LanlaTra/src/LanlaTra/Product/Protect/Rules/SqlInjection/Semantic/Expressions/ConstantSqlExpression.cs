namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions
{
    /// <summary>
    /// A leaf that is already fully reduced.
    /// </summary>
    public abstract class ConstantSqlExpression : SqlExpression
    {
        /// <summary>
        /// Gets the string value of the constant expression.
        /// </summary>
        public abstract string GetStringValue();

        /// <summary>
        /// Gets a clone of this expression without the context associated.
        /// This is only used for propagation. Please use only for this purpose.
        /// </summary>
        public abstract ConstantSqlExpression CloneWithoutContext();

        /// <summary>
        /// Constants reduce to themselves, so the same instance, with its context, is returned.
        /// </summary>
        public override SqlExpression Reduce()
        {
            return this;
        }

        public override string ToString()
        {
            // This needs Context to be set, because it reads Context.Text.
            return "<" + Context.Text + ">";
        }
    }
}
