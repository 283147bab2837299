/*
 * Models the unary '~' operator with a single operand. Its context is read from and written to
 * that operand, and expressions added later are passed into the operand when it is a container.
 * Reduction inverts a boolean constant, and every other operand becomes unknown.
 */
using System.Linq;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operators.Binary
{
    public class NotOperator : BinaryOperator
    {
        public override string OperatorName { get; set; } = "~";

        public override FindingContext Context
        {
            get
            {
                // With no operand, the getter gives the default context and the setter does
                // nothing.
                return Expressions.Count == 1 ? Expressions.Single().Context : default;
            }
            set
            {
                if (Expressions.Count == 1)
                {
                    Expressions.Single().Context = value;
                }
            }
        }

        public NotOperator()
        {
        }

        public NotOperator(SqlExpression expression)
        {
            AddExpression(expression);
        }

        public sealed override void AddExpression(SqlExpression expression)
        {
            // Once an operand exists, a further expression goes inside it when it is a container
            // and is dropped otherwise, so this method never adds a second operand.
            if (Expressions.Count == 1)
            {
                if (Expressions.Single() is ContainerSqlExpression child)
                {
                    child.AddExpression(expression);
                }
            }
            else
            {
                base.AddExpression(expression);
            }
        }

        public override SqlExpression Reduce()
        {
            // A null Left reduces to null, which is not a constant, so the result is unknown.
            SqlExpression reducedLeft = Left?.Reduce();
            if (!(reducedLeft is ConstantSqlExpression))
            {
                return new UnknownSqlExpression();
            }

            // The right operand is passed as null, since only the left one is used.
            return Reduce(reducedLeft, null);
        }

        protected sealed override SqlExpression Reduce(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            SqlExpression result = ReduceBooleans(reducedLeft) ??
                                   new UnknownSqlExpression();
            result.Context = Context;
            return result;
        }

        private SqlExpression ReduceBooleans(SqlExpression reducedLeft)
        {
            if (reducedLeft is BooleanConstantSqlExpression left)
            {
                return new BooleanConstantSqlExpression
                {
                    Value = !left.Value
                };
            }

            return null;
        }

        public override string ToString()
        {
            return $"{OperatorName}({Left})";
        }
    }
}
