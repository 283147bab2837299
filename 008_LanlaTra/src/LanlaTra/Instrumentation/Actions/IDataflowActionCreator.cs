using LanlaTra.Instrumentation.Policy;

namespace LanlaTra.Instrumentation.Actions
{
    /// <summary>
    /// Interface to define the actions' initialization methods.
    /// </summary>
    /// <see cref="DataflowActionCreator"/>
    public interface IDataflowActionCreator
    {
        /// <summary>
        /// Builds the dataflow action that runs for a rule.
        /// </summary>
        IDataflowAction MakeActionFromRule(Rule rule);
    }
}
