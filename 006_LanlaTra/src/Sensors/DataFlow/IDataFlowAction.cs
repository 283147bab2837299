namespace LanlaTra.Sensors.DataFlow
{
    /// <summary>
    /// Should be implemented by all data flow actions
    /// </summary>
    public interface IDataFlowAction
    {
        /// <summary>
        /// Executes the data flow action for a given context
        /// </summary>
        /// <param name="context">
        /// Contains all details required to determinte what needs to be executed
        /// </param>
        void Execute(ref DataFlowContext context);
    }
}
