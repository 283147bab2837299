/*
 * Folds a '+' of two reduced operands. Two numbers add as decimals into a floating constant, and
 * other pairs of non-boolean constants join as strings. Anything else becomes unknown, and the
 * result takes this operator's context.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operators.Arithmetic
{
    public class AdditionOperator : ArithmeticOperator
    {
        public override string OperatorName { get; set; } = "+";

        protected sealed override SqlExpression Reduce(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            // Numbers are tried before the string join, so 1 + 2 adds to 3 instead of joining two
            // strings.
            SqlExpression result = ReduceNumbers(reducedLeft, reducedRight) ??
                                   ReduceMixed(reducedLeft, reducedRight) ??
                                   new UnknownSqlExpression();
            // The new node takes this operator's context, so the context is carried past the fold.
            result.Context = Context;
            return result;
        }

        private SqlExpression ReduceNumbers(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            if (reducedLeft is NumberConstantSqlExpression left &&
                reducedRight is NumberConstantSqlExpression right)
            {
                // Both sides are coerced to decimal, so even two integers yield a floating
                // constant.
                return new FloatingConstantSqlExpression
                {
                    Value = left.CoerceToDecimal() + right.CoerceToDecimal()
                };
            }

            return null;
        }

        private SqlExpression ReduceMixed(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            // Short circuit if either expression is trying to work with a boolean constant.
            if (reducedLeft is BooleanConstantSqlExpression || reducedRight is BooleanConstantSqlExpression)
            {
                return null;
            }

            // Otherwise convert both operands to strings and concatenate them
            if (reducedLeft is ConstantSqlExpression left && reducedRight is ConstantSqlExpression right)
            {
                return new StringConstantSqlExpression
                {
                    Value = left.GetStringValue() + right.GetStringValue(),
                };
            }

            return null;
        }
    }
}
