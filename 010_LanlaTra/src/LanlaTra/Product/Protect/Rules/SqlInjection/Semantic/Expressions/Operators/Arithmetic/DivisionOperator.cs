using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Operators.Arithmetic
{
    public class DivisionOperator : ArithmeticOperator
    {
        public override string OperatorName { get; set; } = "/";

        /// <summary>
        /// Folds only a division where both sides are numbers. Anything else becomes an unknown
        /// expression.
        /// </summary>
        protected sealed override SqlExpression Reduce(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            SqlExpression newExpression =
                ReduceNumbers(reducedLeft, reducedRight) ??
                new UnknownSqlExpression();
            newExpression.Context = Context;

            return newExpression;
        }

        /// <summary>
        /// Reduce the division of two constant numbers to
        /// a floating numeric constant.
        /// </summary>
        /// <param name="reducedLeft">Left side of the division</param>
        /// <param name="reducedRight">Right side of the division</param>
        /// <returns>Quotient of the left and right values</returns>
        private SqlExpression ReduceNumbers(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            if (!(reducedLeft is NumberConstantSqlExpression left) || !(reducedRight is NumberConstantSqlExpression right))
            {
                return null;
            }

            // Both sides are coerced to decimal, so integer division is not truncated: 7 / 2 gives
            // 3.5.
            var leftValue = left.CoerceToDecimal();
            var rightValue = right.CoerceToDecimal();

            // A zero divisor yields null, so the caller produces an unknown expression instead of
            // a thrown DivideByZeroException.
            if (rightValue == decimal.Zero)
            {
                return null;
            }

            return new FloatingConstantSqlExpression { Value = leftValue / rightValue };
        }
    }
}
