/*
 * Folds a '%' of two numeric constants into a floating constant holding their decimal remainder. A
 * zero divisor, or any other operand pair, gives an unknown expression carrying this operator's
 * context.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operators.Arithmetic
{
    public class ModulusOperator : ArithmeticOperator
    {
        public override string OperatorName { get; set; } = "%";

        protected sealed override SqlExpression Reduce(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            SqlExpression result = ReduceNumbers(reducedLeft, reducedRight) ??
                                   new UnknownSqlExpression();
            result.Context = Context;
            return result;
        }

        private SqlExpression ReduceNumbers(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            if (reducedLeft is NumberConstantSqlExpression left &&
                reducedRight is NumberConstantSqlExpression right)
            {
                decimal numerator = left.CoerceToDecimal();
                decimal denominator = right.CoerceToDecimal();
                // A zero divisor returns null instead of letting the decimal remainder throw, so 5
                // % 0 reduces to unknown.
                if (denominator == decimal.Zero)
                {
                    return null;
                }

                // The decimal remainder takes the sign of the dividend: -7 % 2 gives -1, and 7.5 %
                // 2 gives 1.5.
                return new FloatingConstantSqlExpression
                {
                    Value = numerator % denominator
                };
            }

            return null;
        }
    }
}
