/*
 * Groups child expressions under one node. Reduction collapses a single child into its own reduced
 * form and otherwise leaves the container as it is.
 */
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions
{
    public class ContainerSqlExpression : SqlExpression
    {
        public IList<SqlExpression> Expressions { get; set; } = new List<SqlExpression>();

        public virtual void AddExpression(SqlExpression expression)
        {
            Expressions.Add(expression);
        }

        public override SqlExpression Reduce()
        {
            if (Expressions.Count == 1)
            {
                return Expressions.Single().Reduce();
            }

            // With zero or several children, the container is returned unchanged and its children
            // are not reduced.
            return this;
        }

        public override string ToString()
        {
            return "(" + string.Join("_", Expressions.Select(x => x.Context.Text).ToArray()) + ")";
        }
    }
}
