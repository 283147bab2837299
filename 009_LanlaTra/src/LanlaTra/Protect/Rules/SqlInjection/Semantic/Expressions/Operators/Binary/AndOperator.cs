/*
 * Folds an AND node whose two reduced operands are constants into one constant. Two integers give
 * their bitwise AND, two booleans give their logical AND, and any other pairing becomes an
 * UnknownSqlExpression. The integer case is tried first, and the result takes this node's context.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operators.Binary
{
    public class AndOperator : BinaryOperator
    {
        public override string OperatorName { get; set; } = "&";
        
        protected sealed override SqlExpression Reduce(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            SqlExpression newNode  =
                AndIntegers(reducedLeft, reducedRight) ??
                AndBooleans(reducedLeft, reducedRight) ??
                (SqlExpression) new UnknownSqlExpression();
            
            // Copies the operator's context onto the folded node, so the result keeps the source
            // text and interval of the whole expression.
            newNode.Context = Context;
            return newNode;
        }

        /// <summary>
        /// Example: constants 6 and 3 give 6 &amp; 3 = 2. Returns null when either side is not an
        /// integer constant, so the chain falls through to the boolean case.
        /// </summary>
        private SqlExpression AndIntegers(SqlExpression left, SqlExpression right)
        {
            if ((left is IntegerConstantSqlExpression integerLeft) &&
                (right is IntegerConstantSqlExpression integerRight))
            {
                return new IntegerConstantSqlExpression
                {
                    Value = integerLeft.Value & integerRight.Value
                };
            }
            return null;
        }
        
        /// <summary>
        /// Example: true and false fold to false. Returns null unless both sides are boolean
        /// constants.
        /// </summary>
        private SqlExpression AndBooleans(SqlExpression left, SqlExpression right)
        {
            if ((left is BooleanConstantSqlExpression booleanLeft) &&
                (right is BooleanConstantSqlExpression booleanRight))
            {
                return new BooleanConstantSqlExpression
                {
                    Value = booleanLeft.Value && booleanRight.Value
                };
            }
            return null;
        }     
    }
}
