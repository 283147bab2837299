/*
 * Folds SQL - when both reduced operands are numeric constants, producing a floating constant
 * holding their decimal difference. Any other operand pair becomes an unknown expression carrying
 * this operator's Context.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operators.Arithmetic
{
    using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

    public class SubtractionOperator : ArithmeticOperator
    {
        private string operatorName = "-";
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
            // Unlike addition, subtraction has no string fallback, so 'a' - 'b' becomes unknown.
            if ((left is NumberConstantSqlExpression leftNumber) && (right is NumberConstantSqlExpression rightNumber))
            {
                decimal leftDecimal = leftNumber.CoerceToDecimal();
                decimal rightDecimal = rightNumber.CoerceToDecimal();
                // The difference is a floating constant even for whole numbers; 5 - 8 gives -3.
                return new FloatingConstantSqlExpression()
                {
                    Value = leftDecimal - rightDecimal,
                };
            }
            return null;
        }
    }
}
