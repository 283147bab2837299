/*
 * Folds SQL / when both reduced operands are numeric constants and the divisor is nonzero,
 * producing a floating constant. Every other case becomes an unknown expression. In both cases the
 * result takes this operator's Context.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operators.Arithmetic
{
    using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
    using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Values;

    public class DivisionOperator : ArithmeticOperator
    {
        private string operatorName = "/";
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
                // A zero divisor is not folded. In that case, 5 / 0 returns null here and Reduce
                // turns it into an unknown expression, avoiding the DivideByZeroException that
                // decimal division throws.
                if (rightDecimal != 0m)
                {
                    // Decimal division keeps the fraction, so 7 / 2 gives 3.5 rather than 3.
                    return new FloatingConstantSqlExpression()
                    {
                        Value = leftDecimal / rightDecimal,
                    };
                }
            }
            return null;
        }
    }
}
