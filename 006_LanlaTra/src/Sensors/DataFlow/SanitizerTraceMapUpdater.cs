namespace LanlaTra.Sensors.DataFlow
{
    using LanlaTra.DataFlow;
    using LanlaTra.Model;
    using LanlaTra.Model.Trace;
    using LanlaTra.Utilities;

    /// <summary>
    /// Handles adding new traces to TraceMap for a sanitization execution. Removes the previous
    /// trace, and adds the new trace.
    /// </summary>
    public class SanitizerTraceMapUpdater : IPropagatorTraceMapUpdater
    {
        public void UpdateTraceMap(ref TrackingContext tracking, object target, IAssessContext assessContext)
        {
            var newTrace = tracking.NewTrace;

            // The sanitized trace replaces the old one, so later sinks see the sanitizer tags.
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
