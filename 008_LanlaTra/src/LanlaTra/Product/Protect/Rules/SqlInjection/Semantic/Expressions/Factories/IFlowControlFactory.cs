/*
 * Creates a control-flow expression, a type from the FlowControls namespace, for the given
 * operation name.
 */
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Factories
{
    using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.FlowControls;

    public interface IFlowControlFactory
    {
        ControlFlowExpression Create(string opName);
    }
}
