/*
 * Stands for a condition the analyzer cannot interpret. A name passed to the constructor is
 * wrapped in question marks, so "XOR" becomes "?XOR?".
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions
{

    /// <inheritdoc cref="ConditionSqlExpression" />
    public class UnknownCondition : ConditionSqlExpression
    {
        public sealed override string ConditionName { get; set; } = "UNKNOWN";

        public UnknownCondition()
        {
        }

        public UnknownCondition(string condition)
        {
            ConditionName = $"?{condition}?";
        }

        /// <summary>
        /// Reduction always yields an unknown expression, whatever children were added.
        /// </summary>
        public sealed override SqlExpression Reduce() => new UnknownSqlExpression();
    }
}
