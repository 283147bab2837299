/*
 * Declares a container node for a subquery, which prints as its context text or as an empty string
 * when that text is null.
 */
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions {
    public class SubQuerySqlExpression : ContainerSqlExpression {
        public override string ToString() {
            return Context.Text ?? "";
        }
    }
}
