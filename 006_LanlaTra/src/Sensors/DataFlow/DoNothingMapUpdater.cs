namespace LanlaTra.Sensors.DataFlow
{
    using LanlaTra.DataFlow;
    using LanlaTra.Model;

    /// <summary>
    /// Leaves the TraceMap unchanged after a propagator execution.
    /// </summary>
    public class DoNothingMapUpdater : IPropagatorTraceMapUpdater
    {
        /// <summary>
        /// Used where a propagator must not change which trace an object has.
        /// </summary>
        public void UpdateTraceMap(ref TrackingContext tracking, object target, IAssessContext assessContext)
        {
        }
    }
}
