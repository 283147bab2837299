/*
 * Unary NOT node built on BinaryOperator with a single operand. It folds a reduced boolean
 * constant into its negation and turns every other operand into an UnknownSqlExpression. Its
 * context is not stored on itself. It is read from and written to the single operand. When that
 * operand is a container, the container absorbs further added expressions instead.
 */
using System.Linq;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operators.Binary
{
    public class NotOperator : BinaryOperator
    {
        public override string OperatorName { get; set; } = "~";

        /// <summary>
        /// With zero or several operands, the getter returns the default FindingContext and the
        /// setter does nothing.
        /// </summary>
        public override FindingContext Context
        {
            get => Expressions.Count == 1 ? Expressions.Single().Context : default(FindingContext);

            set
            {
                if (Expressions.Count == 1)
                {
                    Expressions.Single().Context = value;
                }
            }
        }

        public NotOperator() {
        }
        
        public NotOperator(SqlExpression expression)
        {
            AddExpression(expression);
        } 

        public sealed override void AddExpression(SqlExpression expression)
        {
            // When holding a single container, add the expression to that container instead
            if (Expressions.Count == 1)
            {
                if (Expressions.Single() is ContainerSqlExpression container)
                {
                    container.AddExpression(expression);
                    return;
                }
            }
            // With no operands, or with one operand that is not a container, the base class stores
            // the expression directly.
            base.AddExpression(expression);
        }
        
        /// <summary>
        /// Only the left operand is reduced. A missing or non-constant operand yields Unknown
        /// without ever reaching the two-argument Reduce.
        /// </summary>
        public override SqlExpression Reduce()
        {
            var reducedLeft = Left?.Reduce();

            if (reducedLeft is ConstantSqlExpression)
            {
                return Reduce(reducedLeft, null);
            }
            return new UnknownSqlExpression();
        }

        protected sealed override SqlExpression Reduce(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            SqlExpression newNode = NotBooleans(reducedLeft) ??
                                    (SqlExpression) new UnknownSqlExpression();
            
            // Through the overridden getter, this copies the operand's context onto the result.
            newNode.Context = Context;
            return newNode;
        }

        private SqlExpression NotBooleans(SqlExpression left)
        {
            if (left is BooleanConstantSqlExpression booleanLeft)
            {
                return new BooleanConstantSqlExpression
                {
                    Value = !booleanLeft.Value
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
