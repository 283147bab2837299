using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Operators.Arithmetic
{
    public class SubtractionOperator : ArithmeticOperator
    {
        public override string OperatorName { get; set; } = "-";

        /// <summary>
        /// Folds only a subtraction where both sides are numbers. Anything else becomes an unknown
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
        /// Reduce the subtraction of two constant numbers to
        /// a floating point numeric constant.
        /// </summary>
        /// <param name="reducedLeft">Left side of the subtraction.</param>
        /// <param name="reducedRight">Right side of the subtraction.</param>
        /// <returns>Differnece of the left and right numbers.</returns>
        private SqlExpression ReduceNumbers(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            if (!(reducedLeft is NumberConstantSqlExpression left) || !(reducedRight is NumberConstantSqlExpression right))
            {
                return null;
            }

            var leftValue = left.CoerceToDecimal();
            var rightValue = right.CoerceToDecimal();

            // Decimal subtraction throws OverflowException if the difference falls outside the
            // decimal range. For example, 5 - 7 gives -2 as a floating value.
            return new FloatingConstantSqlExpression { Value = leftValue - rightValue };
        }
    }
}
