/*
 * Folds the ^ operator: two integer constants give their bitwise exclusive or, two boolean
 * constants give their logical one, and any other operand pair becomes an unknown expression;
 * every result takes this operator's context.
 */
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Operators.Binary
{
    public class XOrOperator : BinaryOperator
    {
        public override string OperatorName { get; set; } = "^";

        protected sealed override SqlExpression Reduce(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            // Each helper returns null when its types do not match, letting the chain fall
            // through; a mixed integer and boolean pair therefore ends unknown.
            SqlExpression newExpression =
                ReduceIntegers(reducedLeft, reducedRight) ??
                ReduceBooleans(reducedLeft, reducedRight) ??
                new UnknownSqlExpression();
            newExpression.Context = Context;

            return newExpression;
        }

        private SqlExpression ReduceIntegers(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            if (reducedLeft is IntegerConstantSqlExpression left && reducedRight is IntegerConstantSqlExpression right)
            {
                // For example, 6 ^ 3 gives 5, since 110 xor 011 is 101.
                return new IntegerConstantSqlExpression { Value = left.Value ^ right.Value };
            }

            return null;
        }

        private SqlExpression ReduceBooleans(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            if (reducedLeft is BooleanConstantSqlExpression left && reducedRight is BooleanConstantSqlExpression right)
            {
                return new BooleanConstantSqlExpression { Value = left.Value ^ right.Value };
            }

            return null;
        }

    }
}
