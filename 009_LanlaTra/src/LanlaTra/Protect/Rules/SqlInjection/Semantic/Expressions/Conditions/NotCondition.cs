/*
 * Represents SQL NOT over a single child expression. The first added expression becomes the
 * operand. Later additions are handed to that operand when it is a container, so the NOT keeps
 * wrapping one subtree. Context reads and writes pass through to the operand, and Reduce flips a
 * boolean literal.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions
{
    using System.Linq;
    using Constants;
    using Models;

    /// <inheritdoc cref="ConditionSqlExpression" />
    public class NotCondition : ConditionSqlExpression
    {
        public override string ConditionName { get; set; } = "NOT";

        public SqlExpression Expression { get; set; }

        /// <summary>
        /// The context is delegated only when there is exactly one child. Otherwise reads give the
        /// default and writes are ignored.
        /// </summary>
        public override FindingContext Context
        {
            get
            {
                return Expressions.Count switch
                {
                    1 => Expression.Context,
                    _ => default,
                };
            }
            set
            {
                if (Expressions.Count is 1)
                {
                    Expression.Context = value;
                }
            }
        }

        public NotCondition()
        {
        }

        public NotCondition(SqlExpression expression)
        {
            AddExpression(expression);
        }

        public override sealed void AddExpression(SqlExpression expression)
        {
            // Once an operand exists, later expressions go into it if it is a container and are
            // not added to this NOT's own children.
            switch (Expressions.Count)
            {
                case 1:
                    switch (Expressions.Single() as ContainerSqlExpression)
                    {
                        case { } container:
                            container.AddExpression(expression);
                            return;
                        default:
                            return;
                    }

                default:
                    Expression = expression;
                    break;
            }

            base.AddExpression(expression);
        }

        /// <inheritdoc />
        protected override SqlExpression Reduce(ConditionParameters parameters)
        {
            if (parameters.Count is 1)
            {
                // A child that reduces to literal true gives false, and the reverse; any other
                // child goes to the base reduction.
                if (parameters.TryGetReduced(0, out BooleanConstantSqlExpression boolean))
                {
                    return new BooleanConstantSqlExpression
                    {
                        Value = !boolean.Value,
                    };
                }
            }

            return base.Reduce(parameters);
        }
    }
}
