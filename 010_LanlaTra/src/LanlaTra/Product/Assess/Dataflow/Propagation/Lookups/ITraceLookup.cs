using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.Lookups
{
    public interface ITraceLookup
    {
        TrackingContext GetPreviousTraces(ref DataflowContext context, DataPointer[] sources);
    }
}
