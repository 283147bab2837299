/*
 * Placeholder for an unrecognised control keyword. With a name such as "FOO" it reports "?FOO?";
 * without one, ControlName stays null.
 */
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.FlowControls
{
    public class UnknownControl : ControlFlowExpression
    {
        public sealed override string ControlName { get; set; }

        public UnknownControl(string controlName) => ControlName = "?" + controlName + "?";

        public UnknownControl()
        {

        }
    }
}
