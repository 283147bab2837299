/*
 * Maps an operation name to a control-flow expression node from the FlowControls namespace.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.FlowControls;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Factories
{
    public interface IFlowControlFactory
    {
        ControlFlowExpression Create(string opName);
    }
}
