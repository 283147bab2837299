using DalteNo.Policy;
using LanlaTra.Model.Trace;

namespace LanlaTra.DataFlow
{
    /// <summary>
    /// Describes the logic for creating a security event.
    /// </summary>
    public interface ITriggerEventCreator
    {
        /// <summary>
        /// Create a trigger event for the specified rule.
        /// </summary>
        /// <param name="context">The DataFlowContext.</param>
        /// <param name="tracking">The TrackingContext.</param>
        /// <returns>A security event describing the trigger.</returns>
        AssessEvent CreateTriggerEvent(ref DataFlowContext context, ref TrackingContext tracking);
    }
}
