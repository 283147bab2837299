/*
 * Folds a comparison between two reduced operands into a boolean constant. The actual test is
 * delegated to the three Compare overloads that each concrete operator supplies. Operand pairs are
 * tried in a fixed order: null, numbers, strings, booleans, then any remaining constants as text.
 * The first matching pair decides, and if none matches the node becomes an UnknownSqlExpression.
 * The result carries this node's context.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operators
{
    public abstract class ComparisonOperator : OperatorSqlExpression
    {
        protected abstract bool Compare(decimal left, decimal right);

        protected abstract bool Compare(bool left, bool right);

        protected abstract bool Compare(string left, string right);

        protected override SqlExpression Reduce(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            // Order matters here. A null on either side decides before any typed test, and the
            // generic constant fallback runs last, so it only sees pairs the typed checks
            // rejected.
            bool? resultNumber = CompareToNull(reducedLeft, reducedRight) ??
                                 CompareNumbers(reducedLeft, reducedRight) ??
                                 CompareStrings(reducedLeft, reducedRight) ??
                                 CompareBooleans(reducedLeft, reducedRight) ??
                                 CompareKeywords(reducedLeft, reducedRight);

            SqlExpression node = resultNumber != null
                ? new BooleanConstantSqlExpression {Value = resultNumber.Value}
                : (SqlExpression) new UnknownSqlExpression();

            node.Context = Context;
            return node;            
        }

        private bool? CompareToNull(SqlExpression left, SqlExpression right)
        {
            // Any comparison involving a null constant folds to false, even NULL = NULL.
            if ((left is NullConstantSqlExpression) || (right is NullConstantSqlExpression))
            {
                return false;
            }
            return null;
        }
        
        private bool? CompareNumbers(SqlExpression left, SqlExpression right)
        {
            if ((left is NumberConstantSqlExpression numberLeft) && (right is NumberConstantSqlExpression numberRight))
            {
	            // Both sides go through CoerceToDecimal, so they are compared on a common decimal
	            // scale.
	            return Compare(numberLeft.CoerceToDecimal(), numberRight.CoerceToDecimal());
            }
            return null;
        }

        private bool? CompareStrings(SqlExpression left, SqlExpression right)
        {
            if ((left is StringConstantSqlExpression stringLeft) && (right is StringConstantSqlExpression stringRight))
            {
                return Compare(stringLeft.Value, stringRight.Value);
            }
            return null;
        }

        private bool? CompareBooleans(SqlExpression left, SqlExpression right)
        {
            if ((left is BooleanConstantSqlExpression booleanLeft) && (right is BooleanConstantSqlExpression booleanRight))
            {
                return Compare(booleanLeft.Value, booleanRight.Value);
            }
            return null;
        }

        private bool? CompareKeywords(SqlExpression left, SqlExpression right)
        {
            // Fallback for mixed constant pairs, such as a number against a string. Both sides are
            // turned into text with GetStringValue and compared as strings.
            if ((left is ConstantSqlExpression keywordLeft) && (right is ConstantSqlExpression keywordRight))
            {
                return Compare(keywordLeft.GetStringValue(), keywordRight.GetStringValue());
            }
            return null;
        }
    }
}
