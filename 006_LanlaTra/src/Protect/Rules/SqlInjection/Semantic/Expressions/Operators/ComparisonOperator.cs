/*
 * Turns a comparison between two reduced constants into a BooleanConstantSqlExpression. It tries
 * type-specific paths in a fixed order and applies the first one that matches to one of three
 * abstract Compare overloads. The result carries this operator's Context, so a tautology finding
 * covers the whole comparison text.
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
            // Order matters: a NULL on either side wins before any typed path, and only pairs of
            // the same constant kind reach the number, string and boolean paths. For example, 1 =
            // 1 stops at ReduceNumbers with true, while a number against a string falls through to
            // ReduceMixed.
            var result = ReduceNulls(reducedLeft, reducedRight) ?? 
                         ReduceNumbers(reducedLeft, reducedRight) ??
                         ReduceStrings(reducedLeft, reducedRight) ??
                         ReduceBooleans(reducedLeft, reducedRight) ??
                         ReduceMixed(reducedLeft, reducedRight);

            SqlExpression reduced = result != null
                ? (SqlExpression) new BooleanConstantSqlExpression
                {
                    Value = result.Value,
                }
                : new UnknownSqlExpression();

            reduced.Context = Context;
            return reduced;
        }

        private bool? ReduceNulls(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            // Any comparison involving NULL reduces to false, including NULL = NULL, so such a
            // comparison never reduces to a true constant.
            if (reducedLeft is NullConstantSqlExpression || reducedRight is NullConstantSqlExpression)
            {
                return false;
            }
            
            return null;
        }

        private bool? ReduceNumbers(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            if (reducedLeft is NumberConstantSqlExpression left &&
                reducedRight is NumberConstantSqlExpression right)
            {
                // Both sides are compared as decimals obtained through CoerceToDecimal.
                var newValue = Compare(left.CoerceToDecimal(), right.CoerceToDecimal());
                return newValue;
            }

            return null;
        }

        private bool? ReduceStrings(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            if (reducedLeft is StringConstantSqlExpression left &&
                reducedRight is StringConstantSqlExpression right)
            {
                var newValue = Compare(left.Value, right.Value);
                return newValue;
            }

            return null;
        }

        private bool? ReduceBooleans(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            if (reducedLeft is BooleanConstantSqlExpression left &&
                reducedRight is BooleanConstantSqlExpression right)
            {
                var newValue = Compare(left.Value, right.Value);
                return newValue;
            }

            return null;
        }

        private bool? ReduceMixed(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            // Catch-all for differing constant kinds: both sides are compared as text, through
            // GetStringValue and the string overload.
            if (reducedLeft is ConstantSqlExpression left &&
                reducedRight is ConstantSqlExpression right)
            {
                var newValue = Compare(left.GetStringValue(), right.GetStringValue());
                return newValue;
            }

            return null;
        }
    }
}
