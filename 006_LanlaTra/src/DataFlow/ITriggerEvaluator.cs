using LanlaTra.ActionMap;

namespace LanlaTra.DataFlow
{
    /// <summary>
    /// Describes the logic for running a PolicyTriggerNode tree.
    /// </summary>
    public interface ITriggerEvaluator
    {
        /// <summary>
        /// Evaluates the SensorActionGraph in the PolicyTrigger.
        /// </summary>
        /// <param name="context">The DataFlowContext.</param>
        /// <param name="tracking">The TrackingContext.</param>
        /// <returns>True if the trigger has been satisfied and the AssessEvent for this 
        /// trigger should be saved, false otherwise.</returns>
        bool IsTriggerSatisfied(ref DataFlowContext context, ref TrackingContext tracking);
    }
}
