/*
 * Stands for the DEFAULT keyword.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants
{
    public class DefaultConstantSqlExpression : ConstantSqlExpression
    {
        public override string GetStringValue()
        {
            return "DEFAULT";
        }

        /// <summary>
        /// Reduces to an UnknownSqlExpression that keeps the same Context, so DEFAULT never takes
        /// part in constant folding.
        /// </summary>
        public override SqlExpression Reduce()
        {
            return new UnknownSqlExpression
            {
                Context = Context
            };
        }

        public override ConstantSqlExpression CloneWithoutContext()
        {
            return new DefaultConstantSqlExpression();
        }
    }
}
