using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Operators.Arithmetic
{
    public class AdditionOperator : ArithmeticOperator
    {
        public override string OperatorName { get; set; } = "+";

        /// <summary>
        /// Numeric addition is tried first. Only when that fails does the sum fall back to string
        /// concatenation, so 1 + 2 gives 3 rather than "12".
        /// </summary>
        protected sealed override SqlExpression Reduce(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            SqlExpression newExpression =
                ReduceNumbers(reducedLeft, reducedRight) ??
                ReduceMixed(reducedLeft, reducedRight) ??
                new UnknownSqlExpression();
            // The folded result keeps this operator's context.
            newExpression.Context = Context;

            return newExpression;
        }

        /// <summary>
        /// Reduce an addition of two constant numbers to a
        /// floating numeric constant.
        /// </summary>
        /// <param name="reducedLeft">Left side of the addition</param>
        /// <param name="reducedRight">Right side of the addition</param>
        /// <returns>Sum of the left and right values.</returns>
        private SqlExpression ReduceNumbers(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            if (reducedLeft is NumberConstantSqlExpression left && reducedRight is NumberConstantSqlExpression right)
            {
                // Both sides are coerced to decimal and the result is always a floating constant,
                // even for two integers. For example, 2 + 3 gives 5 as a floating value.
                return new FloatingConstantSqlExpression { Value = left.CoerceToDecimal() + right.CoerceToDecimal() };
            }

            return null;
        }

        /// <summary>
        /// Reduce the sum of two non-boolean constants into
        /// the concatenation of their string values.
        /// </summary>
        /// <param name="reducedLeft">Left side of the addition</param>
        /// <param name="reducedRight">Right side of the addition</param>
        /// <returns>String constant</returns>
        private SqlExpression ReduceMixed(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            // A boolean on either side blocks concatenation, so the addition ends up as an unknown
            // expression.
            if (reducedLeft is BooleanConstantSqlExpression || reducedRight is BooleanConstantSqlExpression)
            {
                return null;
            }

            if (!(reducedLeft is ConstantSqlExpression left) || !(reducedRight is ConstantSqlExpression right))
            {
                return null;
            }

            // This is reached only when at least one side is not a number, for example a string
            // plus a number. 'a' + 1 gives "a1".
            return new StringConstantSqlExpression { Value = left.GetStringValue() + right.GetStringValue() };
        }
    }
}
