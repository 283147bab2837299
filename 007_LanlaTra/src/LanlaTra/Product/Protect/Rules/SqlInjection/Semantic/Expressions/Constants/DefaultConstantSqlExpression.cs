/*
 * Represents the SQL DEFAULT keyword, which has no value of its own: it prints as "DEFAULT", and
 * Reduce swaps it for an UnknownSqlExpression that keeps the same Context.
 */
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants
{
    public class DefaultConstantSqlExpression : ConstantSqlExpression
    {
        public override string GetStringValue()
        {
            return "DEFAULT";
        }

        public override SqlExpression Reduce()
        {
            return new UnknownSqlExpression {Context = Context};
        }

        public override ConstantSqlExpression CloneWithoutContext()
        {
            return new DefaultConstantSqlExpression();
        }
    }
}
