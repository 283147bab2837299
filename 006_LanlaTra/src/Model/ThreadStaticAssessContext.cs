/*
 * Keeps the trace map and propagator-scope flag in ThreadStatic fields, so each thread has its own
 * values across all instances. Event ids come from a per-instance counter that is incremented
 * atomically.
 */
using System.Threading;
using LanlaTra;

namespace LanlaTra.Model
{
    public class ThreadStaticAssessContext : IAssessContext
    {
        [System.ThreadStatic]
        private static TraceMap _traceMap;
        
        public TraceMap TraceMap
        {
            get => _traceMap;
            private set => _traceMap = value;
        }
        
        [System.ThreadStatic]
        private static bool _isInsidePropagatorScope;
        public bool IsInsidePropagatorScope
        {
            get => _isInsidePropagatorScope;
            set => _isInsidePropagatorScope = value;
        }

        public long GetNewEventId() {
            // The counter starts at 1, so the first id returned is 2.
            return Interlocked.Increment(ref _eventId);
        }

        private long _eventId = 1;

        public void SetTraceMapOnCurrentThread(TraceMap traceMap) {
            TraceMap = traceMap;
        }
    }
}
