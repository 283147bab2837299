/*
 * Sub-query node that prints its raw source text, or empty text when there is none.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions
{
    public class SubQuerySqlExpression : ContainerSqlExpression
    {
        public override string ToString()
        {
            return Context.Text ?? "";
        }
    }
}
