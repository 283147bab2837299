/*
 * Folds a '*' of two numeric constants into a floating constant holding their decimal product. An
 * overflowing product, or any other operand pair, gives an unknown expression carrying this
 * operator's context.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operators.Arithmetic
{
    public class MultiplicationOperator : ArithmeticOperator
    {
        public override string OperatorName { get; set; } = "*";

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
                // Both sides become decimals first, so integer operands also produce a floating
                // constant: 3 * 4 gives 12 as a floating value.
                decimal l = left.CoerceToDecimal();
                decimal r = right.CoerceToDecimal();
                // Decimal arithmetic can throw OverflowException on very large products, and
                // such a product is treated as unknown.
                decimal product;
                try
                {
                    product = l * r;
                }
                catch (System.OverflowException)
                {
                    return null;
                }
                // A product too small to represent rounds toward zero instead of throwing, so only
                // products that are too large end as unknown.
                return new FloatingConstantSqlExpression
                {
                    Value = product
                };
            }

            return null;
        }
    }
}
