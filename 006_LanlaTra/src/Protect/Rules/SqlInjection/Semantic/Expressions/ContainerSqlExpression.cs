/*
 * Groups child expressions. A group with exactly one child reduces to that child's reduction,
 * while any other count, including zero, leaves the group itself unreduced.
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
            // Joins each child's raw source text with underscores, so children a and b print as
            // (a_b).
            return $"({string.Join("_", Expressions.Select(x => x.Context.Text).ToArray())})";
        }
    }
}
