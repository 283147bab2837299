/*
 * Models an operator node with at most two operand expressions and tries to fold it into a
 * constant. AddExpression fills Left, then Right, in arrival order and also passes each operand to
 * the container base. Reduce reduces both operands first and hands them to the subclass's abstract
 * Reduce only when both come back as constants.
 */
using System.Linq;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Operators;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions {
    public abstract class OperatorSqlExpression : ContainerSqlExpression {
        public virtual string OperatorName { get; set; }
        public virtual SqlExpression Left { get; protected set; }
        public virtual SqlExpression Right { get; protected set; }
        public virtual string RightModifier { get; set; }

        /// <summary>
        /// Expressions.Count is read before base.AddExpression runs, so it counts operands already
        /// added. A third operand throws before reaching the base, so the container keeps two at
        /// most.
        /// </summary>
        public override void AddExpression(SqlExpression expression) {
            switch (Expressions.Count) {
                case 0:
                    Left = expression;
                    break;

                case 1:
                    Right = expression;
                    break;

                default:
                    throw new InvalidExpressionException("Expected only two expressions for this operator '" + OperatorName + "', but got more than two.");
            }
            base.AddExpression(expression);
        }

        public override SqlExpression Reduce() {
            var left = Left?.Reduce();
            var right = Right?.Reduce();
            // A missing operand stays null and fails the type test, so an operator with only Left
            // reduces to an UnknownSqlExpression.
            if (left is ConstantSqlExpression && right is ConstantSqlExpression) {
                return Reduce(left, right);
            }

            return new UnknownSqlExpression();
        }

        protected abstract SqlExpression Reduce(SqlExpression reducedLeft, SqlExpression reducedRight);

        public override string ToString() {
            // Prints as OperatorName(Left, Right), with each operand using its own ToString.
            return string.Format("{0}({1}, {2})", OperatorName, Left, Right);
        }
    }
}
