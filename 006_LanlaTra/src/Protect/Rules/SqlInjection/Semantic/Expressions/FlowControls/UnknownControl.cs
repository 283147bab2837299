/*
 * Represents a control-flow keyword the factory does not recognize. It keeps the base Reduce, so
 * it reduces to an unknown expression.
 */
using Antlr4.Runtime;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.FlowControls
{
    public class UnknownControl : ControlFlowExpression
    {
        public sealed override string ControlName { get; set; }

        public UnknownControl(string controlName)
        {
            // The name is wrapped in question marks, so "LOOP" becomes "?LOOP?"; the parameterless
            // constructor leaves ControlName null.
            ControlName = $"?{controlName}?";
        }

        public UnknownControl()
        {
        }
    }
}
