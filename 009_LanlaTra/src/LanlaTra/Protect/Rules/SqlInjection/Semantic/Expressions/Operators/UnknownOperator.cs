/*
 * Placeholder operator whose reduction always yields an UnknownSqlExpression, regardless of its
 * operands.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operators
{
    public class UnknownOperator : OperatorSqlExpression
    {
        public sealed override string OperatorName { get; set; }

        public UnknownOperator()
        {
        }
        
        public UnknownOperator(string op)
        {
            // Builds a display name of the form ?op?(text), using the context text as it stands
            // when the constructor runs.
            OperatorName = "?" + op + "?(" + Context.Text + ")";
        }

        protected override SqlExpression Reduce(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            return new UnknownSqlExpression();
        }
    }
}
