using LanlaTra.Product.Assess.Dataflow.Propagation.Updates;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.TraceMapUpdates
{
    public interface IPropagatorTraceMapUpdater
    {
        void UpdateTraceMap(TraceUpdatePlan plan);
    }
}
