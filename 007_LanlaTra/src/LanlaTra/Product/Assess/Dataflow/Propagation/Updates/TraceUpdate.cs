/*
 * Pairs a target object, which may be null, with the trace to record for it in a trace map.
 */
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.Updates;

public class TraceUpdate
{
    public AssessTrace Trace { get; }
    public object? Target { get; }

    public TraceUpdate(object? target, AssessTrace trace)
    {
        this.Target = target;
        this.Trace = trace;
    }
}
