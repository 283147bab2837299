/*
 * Holds a SQL data type reference, kept as a Name plus a Length string.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants
{
    public class DataTypeConstantSqlExpression : ConstantSqlExpression
    {
        public const int MaxLength = -2147483648;
        
        public string Name { get; set; }
        
        public string Length { get; set; }

        public override string GetStringValue()
        {
            // Returns the matched source text held by Context rather than rebuilding it from Name
            // and Length.
            return this.Context.Text;
        }

        public override ConstantSqlExpression CloneWithoutContext()
        {
            // Copies Name and Length only; Length stays a string, exactly as stored.
            return new DataTypeConstantSqlExpression { Length = Length, Name = Name };
        }
    }
}
