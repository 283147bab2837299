namespace LanlaTra.Sensors.DataFlow
{
    using LanlaTra.DataFlow;
    using LanlaTra.Model;
    using LanlaTra.Model.Trace;
    using LanlaTra.Utilities;

    /// <summary>
    /// Handles adding new traces to TraceMap for a propagator execution. Removes the previous
    /// trace, and adds the new trace. Used for string builder propagation.
    /// </summary>
    public class StringBuilderTraceMapUpdater : IPropagatorTraceMapUpdater
    {
        public void UpdateTraceMap(ref TrackingContext tracking, object target, IAssessContext assessContext)
        {
            var newTrace = tracking.NewTrace;
            // Once a trace reaches EventLimit it is neither stored nor logged, and the builder
            // keeps its earlier trace.
            if(newTrace.Events.Count >= PropagationHelper.EventLimit)
            {
                return;
            }
            
            // Replaces any earlier trace, so the builder always points at its latest state.
            if (assessContext.TraceMap.TryGetValue(target, out AssessTrace prevTrace))
            {
                assessContext.TraceMap.Remove(target);
                assessContext.TraceMap.Add(target, newTrace);
            }
            else
            {
                assessContext.TraceMap.Add(target, newTrace);
            }

            newTrace.LogTrace();
        }
    }
}
