/*
 * Describes a SQL data type by Name and an optional Length, both kept as strings. Its string form
 * is the source text held in Context, not one rebuilt from Name and Length, and cloning copies
 * only those two.
 */
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants
{
    public class DataTypeConstantSqlExpression : ConstantSqlExpression
    {
        public const int MaxLength = int.MinValue;
        
        public string Name { get; set; }

        public string Length { get; set; }

        public override string GetStringValue()
        {
            return this.Context.Text;
        }

        public override ConstantSqlExpression CloneWithoutContext()
        {
            return new DataTypeConstantSqlExpression
                       {
                           Name = Name,
                           Length = Length
                       };
        }
    }
}
