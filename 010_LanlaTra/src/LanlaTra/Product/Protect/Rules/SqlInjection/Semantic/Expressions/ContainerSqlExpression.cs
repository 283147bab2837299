using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions
{
    /// <summary>
    /// This is a container for SQL expression parameters.
    /// </summary>
    /// <remarks>
    /// It is used by functions and queries to store expressions.
    /// </remarks>
    public class ContainerSqlExpression : SqlExpression
    {
        public IList<SqlExpression> Expressions { get; set; } = new List<SqlExpression>();

        public virtual void AddExpression(SqlExpression expression)
        {
            Expressions.Add(expression);
        }

        /// <summary>
        /// A single child reduces to that child's own reduction, so a parenthesised value collapses
        /// to its content.
        /// </summary>
        public override SqlExpression Reduce()
        {
            if (Expressions.Count == 1)
            {
                return Expressions.Single().Reduce();
            }

            // cannot reduce with zero or several children
            return this;
        }

        public override string ToString()
        {
            // Uses each child's source text, so every child needs a Context.
            return "(" + string.Join("_", Expressions.Select(x => x.Context.Text).ToArray()) + ")";
        }
    }
}
