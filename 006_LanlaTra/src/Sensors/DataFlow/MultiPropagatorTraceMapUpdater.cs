/*
 * Records propagator results for several targets at once: each entry in tracking.Targets is paired
 * by position with the entry at the same index in tracking.NewTraces. A target already in
 * assessContext.TraceMap keeps its existing trace, but the new trace is logged either way. Nothing
 * happens when either list is null.
 */
namespace LanlaTra.Sensors.DataFlow
{
    using DalteNo.Policy;
    using DalteNo.Utilities;
    using LanlaTra.DataFlow;
    using LanlaTra.Model;
    using LanlaTra.Model.EventCapture;
    using LanlaTra.Model.Trace;
    using LanlaTra.Utilities;

    /// <summary>
    /// Handles adding new traces to TraceMap for a propagator execution. Supports multiple traces/targets.
    /// </summary>
    public class MultiPropagatorTraceMapUpdater : IPropagatorTraceMapUpdater
    {
        public void UpdateTraceMap(ref TrackingContext tracking, object target, IAssessContext assessContext)
        {
            if (tracking.Targets == null)
            {
                return;
            }

            if (tracking.NewTraces == null)
            {
                return;
            }

            for (int i = 0; i < tracking.Targets.Count; i++)
            {
                var val = tracking.Targets[i];
                var newTrace = tracking.NewTraces[i];

                // Existing entries are never replaced, so the first trace recorded for an object
                // wins.
                if (!assessContext.TraceMap.TryGetValue(val, out AssessTrace _))
                {
                    assessContext.TraceMap.Add(val, newTrace);
                }

                newTrace.LogTrace();
            }
        }
    }
}
