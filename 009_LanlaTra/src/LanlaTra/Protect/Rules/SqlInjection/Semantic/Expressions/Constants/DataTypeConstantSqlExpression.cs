/*
 * Holds a data type name and its length text, as in a cast target.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants
{
    public class DataTypeConstantSqlExpression : ConstantSqlExpression
    {
        /// <summary>
        /// Equals int.MinValue.
        /// </summary>
        public const int MaxLength = -2147483648; //  this mean there is MAX defined as DataType length.

        public string Name { get; set; }
        public string Length { get; set; }

        public override string GetStringValue()
        {
            // Returns the source text from Context, not text built from Name and Length.
            return Context.Text;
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
