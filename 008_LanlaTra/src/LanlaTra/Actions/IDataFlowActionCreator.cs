using LanlaTra.Policy;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Actions
{
    /// <summary>
    /// Use service to generate <see cref="IDataFlowAction"/> for a rule based on its
    /// action name.
    /// This allows actions to override default <see cref="IDataFlowAction.GenerateDataFlowActionDetails"/>
    /// method by using a custom factories.
    /// </summary>
    public interface IDataFlowActionCreator
    {
        /// <summary>
        /// Makes a <see cref="IDataFlowAction"/> for the supplied rule based on <see cref="Rule.Action"/>
        /// </summary>
        /// <param name="rule">The rule to create the action for.</param>
        /// <returns>The <see cref="IDataFlowAction"/> for the supplied rule.</returns>
        IDataFlowAction MakeActionFromRule(Rule rule);
    }
}
