/*
 * Folds a '-' of two numeric constants into a floating constant holding their decimal difference.
 * Any other pair, including strings, gives an unknown expression carrying this operator's context.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operators.Arithmetic
{
    public class SubtractionOperator : ArithmeticOperator
    {
        public override string OperatorName { get; set; } = "-";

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
                // Unlike addition, there is no string form here, and both sides become decimals,
                // so 5 - 7 gives -2 as a floating constant.
                decimal l = left.CoerceToDecimal();
                decimal r = right.CoerceToDecimal();
                return new FloatingConstantSqlExpression
                {
                    Value = l - r
                };
            }

            return null;
        }
    }
}
