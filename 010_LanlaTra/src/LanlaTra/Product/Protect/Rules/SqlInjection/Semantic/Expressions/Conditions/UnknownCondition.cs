/*
 * A condition whose reduction always yields an UnknownSqlExpression, whatever operands it holds.
 */
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions
{
    public class UnknownCondition : ConditionSqlExpression
    {
        /// <inherit/>
        public sealed override string ConditionName { get; set; } = "UNKNOWN";

        public UnknownCondition()
        {
        }

        /// <inherit/>
        public UnknownCondition(string condition)
        {
            // The given name is wrapped in question marks, so "XOR" becomes "?XOR?".
            ConditionName = string.Concat("?", condition, "?");
        }

        /// <inherit/>
        public sealed override SqlExpression Reduce()
        {
            return new UnknownSqlExpression();
        }
    }
}
