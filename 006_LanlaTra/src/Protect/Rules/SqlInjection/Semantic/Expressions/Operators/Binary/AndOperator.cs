/*
 * Folds a '&' of two reduced operands. Two integer constants give their bitwise AND, two boolean
 * constants give their logical AND, and any other pair becomes unknown. The result takes this
 * operator's context.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operators.Binary
{
    public class AndOperator : BinaryOperator
    {
        public override string OperatorName { get; set; } = "&";

        protected sealed override SqlExpression Reduce(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            // Integers are tried first; a mixed pair, such as an integer and a boolean, matches
            // neither branch and falls to unknown.
            SqlExpression result = ReduceIntegers(reducedLeft, reducedRight) ??
                                   ReduceBooleans(reducedLeft, reducedRight) ??
                                   new UnknownSqlExpression();
            // Setting the context on the fresh node keeps this operator's context on whatever it
            // reduced to.
            result.Context = Context;
            return result;
        }

        private SqlExpression ReduceIntegers(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            if (reducedLeft is IntegerConstantSqlExpression left &&
                reducedRight is IntegerConstantSqlExpression right)
            {
                // Bitwise AND keeps only the shared bits, so 6 & 3 gives 2.
                return new IntegerConstantSqlExpression
                {
                    Value = left.Value & right.Value
                };
            }

            return null;
        }

        private SqlExpression ReduceBooleans(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            if (reducedLeft is BooleanConstantSqlExpression left &&
                reducedRight is BooleanConstantSqlExpression right)
            {
                return new BooleanConstantSqlExpression
                {
                    Value = left.Value && right.Value
                };
            }

            return null;
        }
    }
}
