/*
 * Folds SQL * when both reduced operands are numeric constants, producing a floating constant with
 * their decimal product. A product too large for decimal, or any non-numeric operand, becomes an
 * unknown expression. The result takes this operator's Context.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operators.Arithmetic
{
    using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
    using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Values;

    public class MultiplicationOperator : ArithmeticOperator
    {
        private string operatorName = "*";
        public override string OperatorName
        {
            get
            {
                return operatorName;
            }
            set
            {
                operatorName = value;
            }
        }

        protected sealed override SqlExpression Reduce(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            SqlExpression expr;

            expr = TryReduceIntegers(reducedLeft, reducedRight);
            if (expr == null)
            {
                expr = new UnknownSqlExpression();
            }

            expr.Context = this.Context;
            return expr;
        }

        private SqlExpression TryReduceIntegers(SqlExpression left, SqlExpression right)
        {
            if ((left is NumberConstantSqlExpression leftNumber) && (right is NumberConstantSqlExpression rightNumber))
            {
                decimal leftDecimal = leftNumber.CoerceToDecimal();
                decimal rightDecimal = rightNumber.CoerceToDecimal();
                decimal product;
                // Decimal multiplication throws OverflowException when the product exceeds
                // decimal's range. Returning null makes Reduce yield an unknown expression instead
                // of failing the whole analysis.
                try
                {
                    product = leftDecimal * rightDecimal;
                }
                catch (System.OverflowException)
                {
                    return null;
                }
                // For example, 6 * 7 gives a floating constant with value 42, even though both
                // inputs are whole.
                return new FloatingConstantSqlExpression()
                {
                    Value = product,
                };
            }
            return null;
        }
    }
}
