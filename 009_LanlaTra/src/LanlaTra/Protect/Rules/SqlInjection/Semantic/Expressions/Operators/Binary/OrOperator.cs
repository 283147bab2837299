/*
 * Folds an OR node whose two reduced operands are constants into one constant. Two integers give
 * their bitwise OR, two booleans give their logical OR, and any other pairing becomes an
 * UnknownSqlExpression. The integer case is tried before the boolean one, and the result carries
 * this node's context.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operators.Binary
{
    public class OrOperator : BinaryOperator
    {
        public override string OperatorName { get; set; } = "|";

        protected sealed override SqlExpression Reduce(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            SqlExpression newNode = OrIntegers(reducedLeft, reducedRight) ??
                                    OrBooleans(reducedLeft, reducedRight) ??
                                    (SqlExpression) new UnknownSqlExpression();
            
            // Copies the operator's context onto the folded node, so the result still carries the
            // text and interval of the whole expression.
            newNode.Context = Context;
            return newNode;
        }

        /// <summary>
        /// Example: constants 4 and 1 give 4 | 1 = 5. Returns null unless both sides are integer
        /// constants, so the boolean case is tried next.
        /// </summary>
        private SqlExpression OrIntegers(SqlExpression left, SqlExpression right)
        {
            if ((left is IntegerConstantSqlExpression integerLeft) &&
                (right is IntegerConstantSqlExpression integerRight))
            {
                return new IntegerConstantSqlExpression
                {
                    Value = integerLeft.Value | integerRight.Value
                };
            }
            return null;
        }
        
        /// <summary>
        /// Example: false and true fold to true. Returns null unless both sides are boolean
        /// constants.
        /// </summary>
        private SqlExpression OrBooleans(SqlExpression left, SqlExpression right)
        {
            if ((left is BooleanConstantSqlExpression booleanLeft) &&
                (right is BooleanConstantSqlExpression booleanRight))
            {
                return new BooleanConstantSqlExpression
                {
                    Value = booleanLeft.Value || booleanRight.Value
                };
            }
            return null;
        }        
    }
}
