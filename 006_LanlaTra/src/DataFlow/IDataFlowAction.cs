using LanlaTra.ActionMap;

namespace LanlaTra.DataFlow
{
    /// <summary>
    /// Describes the logic to be executed when specific data flow actions take place.
    /// </summary>
    public interface IDataFlowAction
    {
        /// <summary>
        /// Executes a DataFlowAction (may be a trace, trigger, or source action) against the given context.
        /// </summary>
        /// <param name="context">The DataFlowContext.</param>
        void Execute(ref DataFlowContext context);
    }
}
