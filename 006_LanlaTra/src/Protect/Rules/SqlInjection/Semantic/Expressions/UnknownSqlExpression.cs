/*
 * Marks a value that cannot be evaluated. Reducing it returns the same node, so unknowns propagate
 * upward.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions
{
    public class UnknownSqlExpression : ContainerSqlExpression
    {
        public override SqlExpression Reduce()
        {
            return this;
        }

        public override string ToString()
        {
            return "???(" + Context.Text + ")";
        }
    }
}
