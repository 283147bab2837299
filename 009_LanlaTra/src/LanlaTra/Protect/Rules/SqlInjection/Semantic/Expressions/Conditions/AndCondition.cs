/*
 * Folds an AND condition into a boolean constant when its reduced operands decide it, and
 * otherwise hands the same parameters to the base reduction.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions
{
    public class AndCondition : ConditionSqlExpression
    {
        public override string ConditionName { get; set; } = "AND";

        protected override SqlExpression Reduce( ConditionParameters parameters )
        {
            bool? result = true;

            for( var index = 0 ; index < parameters.Count ; index++ )
            {
                if( parameters.TryGetReduced( index, out BooleanConstantSqlExpression expr ) )
                {
                    // A false operand pins the result to false for good, while a true one keeps
                    // what was there, so [unknown, false] still ends false.
                    result = expr.Value ? result : false;
                }
                else
                {
                    // An operand that is not a boolean constant only turns true into null; it
                    // never overrides a false already found.
                    if( result == true )
                    {
                        result = null;
                    }
                }
            }

            // With no parameters the loop never runs, so the result stays true.
            if( result != null )
            {
                return new BooleanConstantSqlExpression
                {
                    Value = result.Value
                };
            }

            return base.Reduce( parameters );
        }
    }
}
