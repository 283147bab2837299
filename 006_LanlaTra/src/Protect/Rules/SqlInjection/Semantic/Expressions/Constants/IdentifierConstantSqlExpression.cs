namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants
{
    /// <summary>
    /// Usually represents a property or column in a SQL statement.
    /// Can also represent a named value, such as @foo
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
            return new IdentifierConstantSqlExpression
            {
                Value = Value
            };
        }
    }
}
