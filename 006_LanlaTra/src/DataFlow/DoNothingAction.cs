namespace LanlaTra.DataFlow
{
    /// <summary>
    /// Represents an <see cref="IDataFlowAction"/> that does nothing.
    /// </summary>
    public class DoNothingAction : IDataFlowAction
    {
        /// <summary>
        /// The execute method for a do nothing action, does nothing.
        /// </summary>
        /// <param name="context"></param>
        public void Execute(ref DataFlowContext context)
        {

        }
    }
}
