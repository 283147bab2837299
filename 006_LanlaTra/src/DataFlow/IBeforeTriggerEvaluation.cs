using LanlaTra.Model.Trace;

namespace LanlaTra.DataFlow
{
    /// <summary>
    /// Determines if the evaluation of trigger nodes should be cancelled.
    /// </summary>
    public interface IBeforeTriggerEvaluation
    {
        /// <summary>
        /// Determines if the evaluation of trigger nodes should be cancelled
        /// </summary>
        /// <param name="context">The DataFlowContext</param>
        bool ShouldCancelTrigger(ref DataFlowContext context);
    }
}
