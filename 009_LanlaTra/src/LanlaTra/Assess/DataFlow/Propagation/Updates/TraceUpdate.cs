/*
 * Pairs an object with the trace that an updater should store for it in the trace map.
 */
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.DataFlow.Propagation.Updates
{
    public class TraceUpdate
    {
        public object Target { get; }
        public AssessTrace Trace { get; }

        public TraceUpdate(object target, AssessTrace trace)
        {
            Target = target;
            Trace = trace;
        }
    }
}
