/*
 * Stands for the SQL NULL literal, which has no stored value, so clones need nothing copied.
 */
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions;
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants
{
    public class NullConstantSqlExpression : ConstantSqlExpression
    {
        public override string GetStringValue()
        {
            // NULL has no text value, so its string form is empty rather than the word NULL.
            return "";
        }

        public override ConstantSqlExpression CloneWithoutContext()
        {
            return new NullConstantSqlExpression();
        }
    }
}
