/*
 * Root of the expression tree. Reduction is unsupported here, so each reducible type must override
 * Reduce.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Models;
using System;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions
{
    public abstract class SqlExpression
    {
        public virtual FindingContext Context { get; set; }

        public virtual SqlExpression Reduce()
        {
            throw new NotSupportedException();
        }

        public override string ToString()
        {
            return $"<{Context.Text}> {Context.Interval}";
        }
    }
}
