/*
 * Holds a whole-number SQL constant as a long and exposes it as decimal for shared numeric
 * handling.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants
{
    public class IntegerConstantSqlExpression : NumberConstantSqlExpression
    {
        public long Value { get; set; }
        
        public override decimal CoerceToDecimal()
        {
            // Every long converts to decimal exactly, so this never rounds or overflows; for
            // example, long.MaxValue keeps all its digits.
            return Value;
        }
        
        public override string GetStringValue()
        {
            return Value.ToString();
        }

        public override ConstantSqlExpression CloneWithoutContext()
        {
            return new IntegerConstantSqlExpression { Value = Value };
        }
    }
}
