namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions
{
    /// <summary>
    /// A value that needs no further reduction; reducing returns the same instance.
    /// </summary>
    public abstract class ConstantSqlExpression : SqlExpression
    {
        public abstract string GetStringValue();

        /// <summary>
        /// Returns a new instance of this object with all of that object's values, 
        /// but modifies the Context so that it does NOT report an interval
        /// in the original query.
        /// 
        /// This is done since when functions or operators encapsulate inherited expressions,
        /// they typically want to report ONLY their own original text or SqlParserFinding.
        /// Reducing an inherited expression ends up including the inherited SqlParserFinding's,
        /// so we create a 'faux' literal expression with a copy of the original
        /// expression's value, but without the intervals.
        /// </summary>
        public abstract ConstantSqlExpression CloneWithoutContext();

        public override SqlExpression Reduce()
        {
            return this;
        }

        public override string ToString()
        {
            return $"<{Context.Text}>";
        }
    }
}
