/*
 * Marks an expression that cannot be folded. Reducing it returns the same instance, and printing
 * wraps its context text as ???(...).
 */
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions {
    public class UnknownSqlExpression : ContainerSqlExpression {
        public override SqlExpression Reduce() {
            return this;
        }
        public override string ToString() {
            return "???(" + Context.Text + ")";
        }
    }
}
