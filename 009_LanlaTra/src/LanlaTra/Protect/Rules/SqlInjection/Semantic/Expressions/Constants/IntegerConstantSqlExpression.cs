/*
 * Holds a whole-number literal as a long.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants
{
    public class IntegerConstantSqlExpression : NumberConstantSqlExpression
    {
        public long Value { get; set; }

        public override decimal CoerceToDecimal()
        {
            // The implicit conversion from long to decimal is exact, so even long.MaxValue keeps
            // every digit.
            return Value;
        }

        public override string GetStringValue()
        {
            return Value.ToString();
        }

        public override ConstantSqlExpression CloneWithoutContext()
        {
            return new IntegerConstantSqlExpression
            {
                Value = Value
            };
        }
    }
}
