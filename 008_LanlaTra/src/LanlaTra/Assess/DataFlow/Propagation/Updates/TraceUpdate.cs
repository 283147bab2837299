/*
 * Pairs a target object with the trace to record for it; both are fixed at construction.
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
