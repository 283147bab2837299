/*
 * Stands for the SQL DEFAULT keyword, which prints as its keyword but carries no value of its own.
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
        /// Reduction turns DEFAULT into an unknown expression, keeping Context, so later steps see
        /// no concrete value for it.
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
