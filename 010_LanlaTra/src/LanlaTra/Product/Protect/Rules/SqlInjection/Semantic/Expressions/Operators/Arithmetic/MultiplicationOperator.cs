using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Operators.Arithmetic
{
    public class MultiplicationOperator : ArithmeticOperator
    {
        public override string OperatorName { get; set; } = "*";

        /// <summary>
        /// Folds only a multiplication where both sides are numbers. Anything else becomes an
        /// unknown expression.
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
        /// Reduce the multiplication of two constant numbers into
        /// a floating point numeric constant.
        /// </summary>
        /// <param name="reducedLeft">Left side of the multiplication.</param>
        /// <param name="reducedRight">Right side of the multiplication.</param>
        /// <returns>Product of the left and right numbers.</returns>
        private SqlExpression ReduceNumbers(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            if (!(reducedLeft is NumberConstantSqlExpression left) || !(reducedRight is NumberConstantSqlExpression right))
            {
                return null;
            }

            var leftValue = left.CoerceToDecimal();
            var rightValue = right.CoerceToDecimal();

            // Decimal multiplication throws OverflowException if the product exceeds the decimal
            // range; such a product is treated as unknown.
            decimal product;
            try
            {
                product = leftValue * rightValue;
            }
            catch (System.OverflowException)
            {
                return null;
            }

            return new FloatingConstantSqlExpression { Value = product };
        }
    }
}
