/*
 * Base for literal values: a constant is already fully reduced, so Reduce returns the same
 * instance, and ToString shows its source text in angle brackets.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions
{
    public abstract class ConstantSqlExpression : SqlExpression
    {
        public abstract string GetStringValue();

        public override SqlExpression Reduce()
        {
            return this;
        }

        public abstract ConstantSqlExpression CloneWithoutContext();

        public override string ToString()
        {
            return $"<{Context.Text}>";
        }
    }
}
