/*
 * Stands in for an unrecognised control keyword and wraps its name in question marks, so "IF"
 * becomes "?IF?".
 */
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.FlowControls
{
    public class UnknownControl : ControlFlowExpression
    {
        public override sealed string ControlName { get; set; }

        public UnknownControl(string controlName)
        {
            ControlName = '?' + controlName + '?';
        }

        public UnknownControl()
        {
        }
    }
}
