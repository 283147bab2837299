using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Operators.Arithmetic
{
    public class ModulusOperator : ArithmeticOperator
    {
        public override string OperatorName { get; set; } = "%";

        /// <summary>
        /// Folds only a modulus where both sides are numbers. Anything else becomes an unknown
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
        /// Reduce the modulus of two constant numbers to
        /// a decimal-based floating point numeric constant.
        /// </summary>
        /// <param name="reducedLeft">Left side of the modulus.</param>
        /// <param name="reducedRight">Right side of the modulus.</param>
        /// <returns>Remainder of the left and right numbers.</returns>
        private SqlExpression ReduceNumbers(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            if (!(reducedLeft is NumberConstantSqlExpression left) || !(reducedRight is NumberConstantSqlExpression right))
            {
                return null;
            }

            // Decimal remainder keeps fractions and the sign of the left side. For example, 7.5 %
            // 2 gives 1.5 and -7 % 3 gives -1.
            var leftValue = left.CoerceToDecimal();
            var rightValue = right.CoerceToDecimal();

            // A zero divisor yields null, so the result is an unknown expression rather than a
            // thrown DivideByZeroException.
            if (rightValue == decimal.Zero)
            {
                return null;
            }

            return new FloatingConstantSqlExpression { Value = leftValue % rightValue };
        }
    }
}
