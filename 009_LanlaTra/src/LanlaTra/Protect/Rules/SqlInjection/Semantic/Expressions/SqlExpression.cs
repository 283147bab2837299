/*
 * Defines the base expression type, its virtual context and its default Reduce, plus two
 * container-based types for subqueries and unresolved parts. The context sits behind a virtual
 * property that NotOperator redirects to its operand. Reduce returns the node itself unless a
 * subclass overrides it.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions
{
    public abstract class SqlExpression
    {
        private FindingContext _findingContext;

        public virtual FindingContext Context
        {
            get => _findingContext;
            set => _findingContext = value;
        }

        public virtual SqlExpression Reduce()
        {
            return this;
        }

        public override string ToString()
        {
            return $"<{Context.Text}> {Context.Interval}";
        }
    }

    public class SubQuerySqlExpression : ContainerSqlExpression
    {
        public override string ToString()
        {
            var text = Context.Text;
            // A subquery with no context text prints as an empty string.
            return text ?? "";
        }
    }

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
