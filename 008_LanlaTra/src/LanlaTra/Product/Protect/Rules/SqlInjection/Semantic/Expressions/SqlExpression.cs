/*
 * Declares the base expression node, which carries a FindingContext. Reduce throws unless a
 * subclass overrides it, and ToString prints the context text followed by its interval.
 */
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions {
    public abstract class SqlExpression {
        public virtual FindingContext Context { get; set; }

        public virtual SqlExpression Reduce() {
            throw new System.NotImplementedException();
        }

        public override string ToString() {
            return string.Format("<{0}> {1}", Context.Text, Context.Interval);
        }
    }
}
