/*
 * Folds SQL + over two already reduced operands. Pairs of numeric constants are added as decimals.
 * Other constant pairs are joined as strings unless either side is boolean. Anything else becomes
 * an unknown expression. Whatever is produced carries this operator's Context.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operators.Arithmetic
{
    using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

    public class AdditionOperator : ArithmeticOperator
    {
        private string operatorName = "+";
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

            // Numbers are tried before strings, so two numeric constants are summed rather than
            // joined as text.
            expr = TryReduceIntegers(reducedLeft, reducedRight);
            if (expr == null)
            {
                expr = TryReduceStrings(reducedLeft, reducedRight);
                if (expr == null)
                {
                    expr = new UnknownSqlExpression();
                }
            }

            // Context is copied onto every result, including the unknown one, so later checks see
            // the same context as the original operator.
            expr.Context = this.Context;
            return expr;
        }

        /// <summary>
        /// The sum is always wrapped as a floating constant, so numeric constants 1 and 2 yield a
        /// FloatingConstantSqlExpression with value 3, not an integer constant.
        /// </summary>
        private SqlExpression TryReduceIntegers(SqlExpression left, SqlExpression right)
        {
            if ((left is NumberConstantSqlExpression leftNumber) && (right is NumberConstantSqlExpression rightNumber))
            {
                return new FloatingConstantSqlExpression()
                {
                    Value = leftNumber.CoerceToDecimal() + rightNumber.CoerceToDecimal(),
                };
            }
            return null;
        }

        private SqlExpression TryReduceStrings(SqlExpression left, SqlExpression right)
        {
            // A boolean on either side blocks string joining, which makes the whole addition
            // unknown.
            if ((left is BooleanConstantSqlExpression leftBoolean) || (right is BooleanConstantSqlExpression rightBoolean))
            {
                return null;
            }
            // The remaining constant pairs are joined through their string forms; 'a' + 'b' gives
            // "ab".
            if ((left is ConstantSqlExpression leftConstant) && (right is ConstantSqlExpression rightConstant))
            {
                return new StringConstantSqlExpression()
                {
                    Value = leftConstant.GetStringValue() + rightConstant.GetStringValue(),
                };
            }
            return null;
        }
    }
}
