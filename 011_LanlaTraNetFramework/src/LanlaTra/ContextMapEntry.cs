/*
 * Holds what the agent recorded for one request: its request context, its assess trace map, and
 * whether it was chosen for analysis. All three are set only by the constructor.
 */
using LanlaTra.Model;
using LanlaTra.Product.Assess;

namespace LanlaTra
{
    public class ContextMapEntry
    {
        public ContextMapEntry(bool shouldRequestBeAnalyzed, Sensors.RequestContext requestData, TraceMap assessTraceMap)
        {
            RequestData = requestData;
            AssessTraceMap = assessTraceMap;
            ShouldRequestBeAnalyzed = shouldRequestBeAnalyzed;
        }

        public bool ShouldRequestBeAnalyzed { get; private set; }

        public Sensors.RequestContext RequestData { get; private set; }

        public TraceMap AssessTraceMap { get; private set; }
    }
}
