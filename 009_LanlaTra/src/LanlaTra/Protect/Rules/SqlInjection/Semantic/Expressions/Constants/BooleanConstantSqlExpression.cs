/*
 * Holds a true or false constant. It is the result type that the condition reductions fold into.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants
{
    public class BooleanConstantSqlExpression : ConstantSqlExpression
    {
        public bool Value { get; set; }

        public override string GetStringValue()
        {
            // bool.ToString gives "True" or "False" with a capital letter.
            return Value.ToString();
        }

        public override ConstantSqlExpression CloneWithoutContext()
        {
            return new BooleanConstantSqlExpression
            {
                Value = Value
            };
        }
    }
}
