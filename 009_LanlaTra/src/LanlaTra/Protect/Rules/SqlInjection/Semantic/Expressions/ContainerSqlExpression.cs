/*
 * Groups child expressions, such as a parenthesized list, into one node. Reduce collapses a single
 * child into that child's reduction, so ((5)) reduces like 5; with zero or several children it
 * returns itself, leaving the children unreduced.
 */
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions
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

            return this;
        }

        public override string ToString()
        {
            return "(" + string.Join("_", Expressions.Select(expression => expression.Context.Text).ToArray()) + ")";
        }
    }
}
