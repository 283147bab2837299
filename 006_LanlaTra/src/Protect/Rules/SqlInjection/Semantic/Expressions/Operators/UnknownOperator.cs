/*
 * Placeholder for an unrecognised operator, whose reduction is always unknown.
 */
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
            // The name wraps the operator text in question marks, followed by the context text
            // held at construction time in parentheses.
            OperatorName = "?" + op + "?(" + Context.Text + ")";
        }

        protected override SqlExpression Reduce(SqlExpression reducedLeft, SqlExpression reducedRight)
        {
            return new UnknownSqlExpression();
        }
    }
}
