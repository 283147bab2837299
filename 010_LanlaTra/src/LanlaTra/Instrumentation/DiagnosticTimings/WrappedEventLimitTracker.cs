/*
 * Forwards source and propagation counts to the event limit tracker, then reports the same two
 * counts to the profiler sensor provider.
 */
using LanlaTra.Telemetry.Assess;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class WrappedEventLimitTracker : IEventLimitTracker
    {
        private readonly ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;
        private readonly EventLimitTracker _eventLimitTracker;

        public WrappedEventLimitTracker(ITelrarioMiniProfilerSensorProvider telrarioMiniProfilerSensorProvider,
            EventLimitTracker eventLimitTracker)
        {
            _telrarioMiniProfilerSensorProvider = telrarioMiniProfilerSensorProvider;
            _eventLimitTracker = eventLimitTracker;
        }
        
        public void Track(int sourceCount, int propagationCount)
        {
            try
            {
                _eventLimitTracker.Track(sourceCount, propagationCount);
            }
            finally
            {
                // This runs in finally, so the sensor provider records the counts even when the
                // inner Track throws. The exception still propagates afterwards.
                _telrarioMiniProfilerSensorProvider.EventsObserved(sourceCount, propagationCount);
            }
        }
    }
}
