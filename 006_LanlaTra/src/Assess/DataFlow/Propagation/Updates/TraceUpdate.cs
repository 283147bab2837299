/*
 * Pairs one target object with the trace that should be mapped to it in the trace map.
 */
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.DataFlow.Propagation.Updates
{
    public class TraceUpdate
    {
        public AssessTrace Trace { get; }
        public object Target { get; }

        public TraceUpdate(object target, AssessTrace trace)
        {
            Target = target;
            Trace = trace;
        }
    }
}
