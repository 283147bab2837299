namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants
{
    /// <summary>
    /// A name used as a constant; its text is its value.
    /// </summary>
    public class IdentifierConstantSqlExpression : ConstantSqlExpression
    {
        public string Value { get; set; }

        public override string GetStringValue()
        {
            return Value;
        }

        public override ConstantSqlExpression CloneWithoutContext()
        {
            // The clone is a StringConstantSqlExpression holding the same text, so the copy is no
            // longer an identifier type.
            return new StringConstantSqlExpression {Value = Value};
        }
    }
}
