/*
 * Folds a comparison of two reduced constants into a boolean constant. It tries a fixed sequence
 * of type pairings and passes the first matching pair to one of three abstract Compare overloads,
 * which each concrete operator implements. The result carries the operator's Context.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Operators {
    public abstract class ComparisonOperator : OperatorSqlExpression {
        protected override SqlExpression Reduce(SqlExpression reducedLeft, SqlExpression reducedRight) {
            // The order decides the outcome. Null is checked first, so any NULL operand makes the
            // result false. Then come two numbers, two strings and two booleans. Mixed kinds fall
            // back to comparing their string values. The Unknown branch is reached only when an
            // operand is not a ConstantSqlExpression at all.
            var value = ReduceNulls(reducedLeft, reducedRight) ?? ReduceNumbers(reducedLeft, reducedRight) ?? ReduceStrings(reducedLeft, reducedRight) ?? ReduceBooleans(reducedLeft, reducedRight) ?? ReduceMixed(reducedLeft, reducedRight);
            SqlExpression expr;
            if (value.HasValue) {
                expr = new BooleanConstantSqlExpression {Value = value.Value};
            } else {
                expr = new UnknownSqlExpression();
            }

            expr.Context = Context;
            return expr;
        }

        /// <summary>
        /// A NULL on either side makes every comparison false, including NULL = NULL and NULL &lt;=
        /// NULL.
        /// </summary>
        private bool? ReduceNulls(SqlExpression reducedLeft, SqlExpression reducedRight) {
            if (reducedLeft is NullConstantSqlExpression || reducedRight is NullConstantSqlExpression) {
                return false;
            }
            return null;
        }

        /// <summary>
        /// Both number constants are coerced to decimal before comparison, so numeric constants of
        /// different subclasses are compared on one scale.
        /// </summary>
        private bool? ReduceNumbers(SqlExpression reducedLeft, SqlExpression reducedRight) {
            if (reducedLeft is NumberConstantSqlExpression leftNumber && reducedRight is NumberConstantSqlExpression rightNumber) {
                return Compare(leftNumber.CoerceToDecimal(), rightNumber.CoerceToDecimal());
            }

            return null;
        }

        private bool? ReduceStrings(SqlExpression reducedLeft, SqlExpression reducedRight) {
            if (reducedLeft is StringConstantSqlExpression leftString && reducedRight is StringConstantSqlExpression rightString) {
                return Compare(leftString.Value, rightString.Value);
            }

            return null;
        }

        private bool? ReduceBooleans(SqlExpression reducedLeft, SqlExpression reducedRight) {
            if (reducedLeft is BooleanConstantSqlExpression leftBool && reducedRight is BooleanConstantSqlExpression rightBool) {
                return Compare(leftBool.Value, rightBool.Value);
            }

            return null;
        }

        /// <summary>
        /// This is the fallback for two constants of different kinds, for example a number against
        /// a string. Both are turned into text with GetStringValue and compared with the string
        /// overload.
        /// </summary>
        private bool? ReduceMixed(SqlExpression reducedLeft, SqlExpression reducedRight) {
            if (reducedLeft is ConstantSqlExpression leftConst && reducedRight is ConstantSqlExpression rightConst) {
                return Compare(leftConst.GetStringValue(), rightConst.GetStringValue());
            }

            return null;
        }

        protected abstract bool Compare(decimal left, decimal right);
        protected abstract bool Compare(bool left, bool right);
        protected abstract bool Compare(string left, string right);
    }
}
