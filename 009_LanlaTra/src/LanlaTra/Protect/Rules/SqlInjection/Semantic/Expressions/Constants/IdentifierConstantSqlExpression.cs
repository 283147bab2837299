/*
 * Holds an identifier name as a constant. Its string form and its clone both carry only Value.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants
{
    public class IdentifierConstantSqlExpression : ConstantSqlExpression
    {
        public string Value { get; set; }

        public override string GetStringValue()
        {
            return Value;
        }

        public override ConstantSqlExpression CloneWithoutContext()
        {
            return new IdentifierConstantSqlExpression
            {
                Value = Value
            };
        }
    }
}
