using LanlaTra.ActionMap; 
using LanlaTra.Sensors;
using DalteNo.Policy;
using LanlaTra.Model;
using LanlaTra.Sensors;

namespace LanlaTra.DataFlow
{
    /// <summary>
    /// Describes the logic for creating new traces in a TraceRule.
    /// </summary>
    public interface ITraceCreator
    {
        /// <summary>
        /// Create traces in the TraceMap if conditions requesting.
        /// </summary>
        /// <param name="context">The DataFlowContext</param>
        /// <param name="tracking">The TrackingContext.</param>
        /// <param name="rule">The TraceRule</param>
        /// <param name="target">The target object of the trace rule.</param>
        /// <param name="assessContext">The TraceMap</param>
        /// <param name="sensorState">The sensor state.</param>
        /// <returns>True if the trace created a new trace, false otherwise.</returns>
        bool CreateTraces(ref DataFlowContext context, ref TrackingContext tracking,
            DataFlowRule rule, object target, IAssessContext assessContext, SensorsInitState sensorState);
    }
}
