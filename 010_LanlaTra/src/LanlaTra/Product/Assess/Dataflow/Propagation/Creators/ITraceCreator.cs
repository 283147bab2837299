using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.Dataflow.Propagation.Updates;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.Creators
{
    public interface ITraceCreator
    {
        TraceUpdatePlan Create(ref DataflowContext context, TrackingContext tracking, object target);
    }
}
