/*
 * Stands for an operator without its own class and labels it with the raw token and the base
 * Context text.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operator
{
    public class UnknownOperator : OperatorSqlExpression
    {
        public override sealed string OperatorName { get; set; }


        public UnknownOperator(string op)
        {
            // For example, op "!!" with context text "a !! b" yields "?!!?(a !! b)".
            OperatorName = $"?{op}?({base.Context.Text})";
        }
    }
}
