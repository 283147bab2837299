/*
 * Models a SQL NOT over a single operand. The first expression added becomes that operand, and
 * later expressions are passed into the operand when it is a container. Reduction turns a constant
 * boolean operand into its negation. The finding context is read from and written to the operand
 * rather than stored on this node.
 */
using System.Linq;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions
{
    public class NotCondition : ConditionSqlExpression
    {
        public SqlExpression Expression { get; set; }

        /// <see cref="CommandFinding.BreadthFirstSearch"/>
        public override FindingContext Context
        {
            get
            {
                // With exactly one operand the context is the operand's own; with none, default is
                // returned.
                switch (Expressions.Count)
                {
                    case 1:
                    {
                        return Expression.Context;
                    }

                    default:
                    {
                        return default;
                    }
                }
            }

            set
            {
                // Before an operand exists the assigned value is dropped, so setting Context ahead
                // of AddExpression has no effect.
                if (Expressions.Count == 1)
                {
                    Expression.Context = value;
                }
            }
        }

        public override string ConditionName { get; set; } = "NOT";

        /// <inherit />
        public NotCondition()
        {
        }

        /// <inherit />
        public NotCondition(SqlExpression expression)
        {
            AddExpression(expression);
        }

        public sealed override void AddExpression(SqlExpression expression)
        {
            switch (Expressions.Count)
            {
                case 1:
                {
                    // Once the operand is set, a further expression goes into it only if it is a
                    // ContainerSqlExpression and is dropped otherwise. Through this method
                    // Expressions therefore stays at one entry.
                    if (Expressions.Single() is ContainerSqlExpression c)
                    {
                        c.AddExpression(expression);
                    }

                    break;
                }

                default:
                {
                    // The first operand is stored in Expression and registered with the base,
                    // which Context and Reduce both rely on.
                    Expression = expression;
                    base.AddExpression(expression);
                    break;
                }
            }
        }

        /// <inherit />
        protected override SqlExpression Reduce(ConditionParameters parameters)
        {
            switch (parameters.Count)
            {
                // Only one operand that reduces to a boolean constant folds, so NOT TRUE becomes
                // FALSE; anything else stays unreduced.
                case 1 when parameters.TryGetReduced<BooleanConstantSqlExpression>(0, out var a):
                {
                    return new BooleanConstantSqlExpression { Value = !a.Value };
                }

                default:
                {
                    return base.Reduce(parameters);
                }
            }
        }
    }
}
