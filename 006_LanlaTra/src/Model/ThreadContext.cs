/*
 * Pairs a sensors request context with an assess trace map. Both are set once in the constructor
 * and are read-only afterwards.
 */
using LanlaTra;
using LanlaTra.Sensors;

namespace LanlaTra.Model
{
    public class ThreadContext
    {
        public Sensors.RequestContext RequestData { get; private set; }
        public TraceMap AssessTraceMap { get; private set; }

        public ThreadContext(Sensors.RequestContext requestData, TraceMap assessTraceMap)
        {
            RequestData = requestData;
            AssessTraceMap = assessTraceMap;
        }
    }
}
