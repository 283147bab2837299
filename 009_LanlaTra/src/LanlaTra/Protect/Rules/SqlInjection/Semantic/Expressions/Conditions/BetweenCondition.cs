/*
 * Models a three-part BETWEEN condition (tested value, lower bound, upper bound) and folds it into
 * a boolean constant when all three reduce to constants of one kind. Expressions are placed into
 * Left, RightStart and RightEnd by the order in which they are added. Reduce compares numbers as
 * decimals, strings by ordinal case-insensitive order, and booleans as 1 or 0. Any other mix falls
 * through to the base reduction.
 */
using System;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions
{
    public class BetweenCondition : ConditionSqlExpression
    {
        public override string ConditionName { get; set; } = "BETWEEN";

        public SqlExpression Left { get; private set; }

        public SqlExpression RightStart { get; private set; }

        public SqlExpression RightEnd { get; private set; }

        /// <summary>
        /// Sealed, so subclasses cannot change how the three slots are filled.
        /// </summary>
        public sealed override void AddExpression(SqlExpression expression)
        {
            // The switch reads Expressions.Count before the base call below, so the first call
            // fills Left, the second RightStart and the third RightEnd.
            switch( Expressions.Count )
            {
                case 0:
                    Left = expression;
                    break;
                case 1:
                    RightStart = expression;
                    break;
                case 2:
                    RightEnd = expression;
                    break;
                default:
                    // A fourth expression throws before anything is passed to the base, so no slot
                    // is overwritten.
                    throw new ArgumentOutOfRangeException(nameof(expression), "Expected only three expressions" +
                                                                            " for this operator '" + ConditionName +
                                                                            "', but got more than three.");
            }
            base.AddExpression(expression);
        }

        protected override SqlExpression Reduce( ConditionParameters parameters )
        {
            // Folding needs exactly three parameters; any other count goes straight to the base
            // reduction.
            if( parameters.Count == 3)
            {
                if( parameters.TryGetReduced( 0, out ConstantSqlExpression leftNode ) &&
                    parameters.TryGetReduced( 1, out ConstantSqlExpression rightStartNode ) &&
                    parameters.TryGetReduced( 2, out ConstantSqlExpression rightEndNode))
                {
                    // Stays null when the three constants are not all of one kind, for example a
                    // number tested against string bounds.
                    bool? result = null;
                    
                    if(leftNode is NumberConstantSqlExpression leftNum && 
                       rightStartNode is NumberConstantSqlExpression rightStartNum && 
                       rightEndNode is NumberConstantSqlExpression rightEndNum)
                    {
                        // Each number kind, integer, floating, money or binary, becomes a decimal,
                        // so mixed number kinds still compare.
                        decimal left = leftNum.CoerceToDecimal();
                        decimal rightStart = rightStartNum.CoerceToDecimal();
                        decimal rightEnd = rightEndNum.CoerceToDecimal();

                        // Both ends are inclusive: 5 BETWEEN 1 AND 5 gives true. Reversed bounds
                        // never match: 5 BETWEEN 10 AND 1 gives false, because 5 >= 10 fails.
                        result = left >= rightStart && left <= rightEnd;
                    }
                    else if(leftNode is StringConstantSqlExpression leftString && 
                            rightStartNode is StringConstantSqlExpression rightStartString &&
                            rightEndNode is StringConstantSqlExpression rightEndString )
                    {
                        string left = leftString.Value;
                        string rightStart = rightStartString.Value;
                        string rightEnd = rightEndString.Value;

                        // Case is ignored, so 'b' BETWEEN 'A' AND 'C' gives true.
                        result = string.Compare( left, rightStart, StringComparison.OrdinalIgnoreCase ) >= 0 && string.Compare( left, rightEnd, StringComparison.OrdinalIgnoreCase ) <= 0;
                    }
                    else if(leftNode is BooleanConstantSqlExpression leftBoolean && 
                            rightStartNode is BooleanConstantSqlExpression rightStartBoolean &&
                            rightEndNode is BooleanConstantSqlExpression rightEndBoolean)
                    {
                        // True counts as 1 and false as 0, so true BETWEEN false AND true gives
                        // true.
                        var left = leftBoolean.Value ? 1 : 0;
                        var rightStart = rightStartBoolean.Value ? 1 : 0;
                        var rightEnd = rightEndBoolean.Value ? 1 : 0;

                        result = left >= rightStart && left <= rightEnd;
                    }

                    if( result != null )
                    {
                        return new BooleanConstantSqlExpression
                        {
                            Value = result.Value
                        };
                    }
                }
            }

            // Reached when the count is not three, a parameter is not a constant, or the kinds
            // differ.
            return base.Reduce( parameters );
        }
    }
}
