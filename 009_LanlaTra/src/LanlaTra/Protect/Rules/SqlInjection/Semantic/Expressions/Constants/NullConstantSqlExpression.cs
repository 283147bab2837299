/*
 * Represents the NULL constant. GetStringValue returns an empty string for it.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants
{
    public class NullConstantSqlExpression : ConstantSqlExpression
    {
        public override string GetStringValue()
        {
            return "";
        }

        public override ConstantSqlExpression CloneWithoutContext()
        {
            return new NullConstantSqlExpression();
        }
    }
}
