/*
 * Implements "~" as a one-operand node on top of the two-operand base. Only Left is ever set, and
 * the node's Context is read from and written to that single operand. Reduction yields the bitwise
 * complement of an integer constant or the negation of a boolean constant, and anything else is
 * unknown.
 */
using System.Linq;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Operators.Binary {
    public class NotOperator : BinaryOperator {
        public override string OperatorName { get; set; } = "~";

        /// <summary>
        /// Context belongs to the sole operand. With no operand, the getter returns the default
        /// FindingContext and the setter discards the value.
        /// </summary>
        public override FindingContext Context {
            get {
                if (Expressions.Count == 1) {
                    return Expressions.Single().Context;
                }

                return default(FindingContext);
            }
            set {
                if (Expressions.Count == 1) {
                    Expressions.Single().Context = value;
                }
            }
        }

        public NotOperator() {
        }

        public NotOperator(SqlExpression expression) {
            AddExpression(expression);
        }

        /// <summary>
        /// Once an operand exists, later expressions are passed into that operand when it is a
        /// container, and are dropped when it is not. As a result the base never receives a second
        /// expression, and Right stays null.
        /// </summary>
        public sealed override void AddExpression(SqlExpression expression) {
            if (Expressions.Count == 1) {
                (Expressions.Single() as ContainerSqlExpression)?.AddExpression(expression);
            } else {
                base.AddExpression(expression);
            }
        }

        /// <summary>
        /// This overrides the base Reduce because Right is never set here, and the base would then
        /// always return UnknownSqlExpression.
        /// </summary>
        public override SqlExpression Reduce() {
            var left = Left?.Reduce();
            if (left is ConstantSqlExpression) {
                return Reduce(left, null);
            }

            return new UnknownSqlExpression();
        }

        protected sealed override SqlExpression Reduce(SqlExpression reducedLeft, SqlExpression reducedRight) {
            var result = ReduceIntegers(reducedLeft) ?? ReduceBooleans(reducedLeft) ?? new UnknownSqlExpression();
            // Context here is the operand's Context, so the folded value carries the operand's
            // source position.
            result.Context = Context;
            return result;
        }

        private SqlExpression ReduceIntegers(SqlExpression reducedLeft) {
            if (reducedLeft is IntegerConstantSqlExpression leftInteger) {
                return new IntegerConstantSqlExpression {Value = ~leftInteger.Value};
            }

            return null;
        }

        private SqlExpression ReduceBooleans(SqlExpression reducedLeft) {
            if (reducedLeft is BooleanConstantSqlExpression leftBool) {
                return new BooleanConstantSqlExpression {Value = !leftBool.Value};
            }

            return null;
        }

        public override string ToString() {
            return string.Format("{0}({1})", OperatorName, Left);
        }
    }
}
