namespace LanlaTra.Sensors.DataFlow
{
    using LanlaTra.DataFlow;
    using LanlaTra.Model;
    using LanlaTra.Model.Trace;
    using LanlaTra.Utilities;

    /// <summary>
    /// Handles adding new traces to TraceMap for a propagator execution, but will only track the first source and target.
    /// </summary>
    public class SinglePropagatorTraceMapUpdater : IPropagatorTraceMapUpdater
    {
        public void UpdateTraceMap(ref TrackingContext tracking, object target, IAssessContext assessContext)
        {
            var newTrace = tracking.NewTrace;

            // The first trace stored for a target wins; later propagations into the same object do
            // not replace it.
            if (!assessContext.TraceMap.TryGetValue(target, out AssessTrace _))
            {
                assessContext.TraceMap.Add(target, newTrace);
            }

            newTrace.LogTrace();
        }
    }
}
