/*
 * Folds "|" between two reduced constants: integers are combined with a bitwise or, booleans with
 * a logical or, and any other pairing yields an unknown expression.
 */
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Operators.Binary {
    public class OrOperator : BinaryOperator {
        public override string OperatorName { get; set; } = "|";

        protected sealed override SqlExpression Reduce(SqlExpression reducedLeft, SqlExpression reducedRight) {
            // For example, 4 | 1 gives the integer 5, and true with false gives true. A mixed
            // integer and boolean pair gives UnknownSqlExpression.
            var result = ReduceIntegers(reducedLeft, reducedRight) ?? ReduceBooleans(reducedLeft, reducedRight) ?? new UnknownSqlExpression();
            // The result takes the operator's Context so that it maps back to the operator's text.
            result.Context = Context;
            return result;
        }

        private SqlExpression ReduceIntegers(SqlExpression reducedLeft, SqlExpression reducedRight) {
            if (reducedLeft is IntegerConstantSqlExpression leftInteger && reducedRight is IntegerConstantSqlExpression rightInteger) {
                return new IntegerConstantSqlExpression {Value = leftInteger.Value | rightInteger.Value};
            }

            return null;
        }

        private SqlExpression ReduceBooleans(SqlExpression reducedLeft, SqlExpression reducedRight) {
            if (reducedLeft is BooleanConstantSqlExpression leftBool && reducedRight is BooleanConstantSqlExpression rightBool) {
                return new BooleanConstantSqlExpression {Value = leftBool.Value || rightBool.Value};
            }

            return null;
        }
    }
}
