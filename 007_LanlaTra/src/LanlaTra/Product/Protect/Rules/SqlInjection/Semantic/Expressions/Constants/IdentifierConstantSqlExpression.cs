/*
 * Holds an identifier as a plain string constant whose string form is Value itself, so a null
 * Value yields null; cloning copies only Value.
 */
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants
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
            return new IdentifierConstantSqlExpression {Value = Value};
        }
    }
}
