/*
 * Stands for a flow-control keyword with no dedicated type; through the base class it reduces to
 * an UnknownSqlExpression.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.FlowControls
{
    public class UnknownControl : ControlFlowExpression
    {
        public sealed override string ControlName { get; set; }

        public UnknownControl(string controlName)
        {
            ControlName = $"?{controlName}?";
        }

        public UnknownControl()
        {
        }
    }
}
