/*
 * Folds SQL ^ over two reduced operands. A pair of integer constants gives their bitwise exclusive
 * OR, and a pair of boolean constants gives their logical exclusive OR. Any other mix becomes an
 * unknown expression. Every result carries this operator's Context.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operators.Binary
{
    using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
    using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Values;

    public class XOrOperator : BinaryOperator
    {
        private string operatorName = "^";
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

        // ^

        protected sealed override SqlExpression Reduce(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            SqlExpression expr;

            // Both sides must have the same constant type. An integer paired with a boolean, or
            // with a floating constant, passes neither check and becomes unknown.
            expr = TryReduceIntegerConstants(reducedLeft, reducedRight);
            if (expr == null)
            {
                expr = TryReduceBooleanConstants(reducedLeft, reducedRight);
                if (expr == null)
                {
                    expr = new UnknownSqlExpression();
                }
            }

            expr.Context = this.Context;
            return expr;
        }

        private SqlExpression TryReduceIntegerConstants(SqlExpression left, SqlExpression right)
        {
            // Only IntegerConstantSqlExpression operands qualify here, unlike the arithmetic
            // operators, which accept any numeric constant.
            if ((left is IntegerConstantSqlExpression leftInt) && (right is IntegerConstantSqlExpression rightInt))
            {
                // Bitwise example: 5 ^ 3 is 0101 XOR 0011, giving 6.
                return new IntegerConstantSqlExpression()
                {
                    Value = leftInt.Value ^ rightInt.Value,
                };
            }
            return null;
        }

        private SqlExpression TryReduceBooleanConstants(SqlExpression left, SqlExpression right)
        {
            if ((left is BooleanConstantSqlExpression leftBoolean) && (right is BooleanConstantSqlExpression rightBoolean))
            {
                // The boolean result is true only when the sides differ. For example, true ^ false
                // gives true, and true ^ true gives false.
                return new BooleanConstantSqlExpression()
                {
                    Value = leftBoolean.Value ^ rightBoolean.Value,
                };
            }
            return null;
        }
    }
}
