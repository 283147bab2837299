/*
 * Folds SQL % when both reduced operands are numeric constants and the divisor is nonzero,
 * producing a floating constant. Any other pair becomes an unknown expression. The result takes
 * this operator's Context.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operators.Arithmetic
{
    using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
    using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Values;

    public class ModulusOperator : ArithmeticOperator
    {
        private string operatorName = "%";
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
                // A zero divisor leaves the result unknown instead of letting decimal % throw
                // DivideByZeroException.
                if (rightDecimal != 0m)
                {
                    // The decimal remainder keeps the sign of the dividend and allows fractions.
                    // For example, 7 % 3 gives 1, -7 % 3 gives -1, and 7.5 % 2 gives 1.5.
                    return new FloatingConstantSqlExpression()
                    {
                        Value = leftDecimal % rightDecimal,
                    };
                }
            }
            return null;
        }
    }
}
