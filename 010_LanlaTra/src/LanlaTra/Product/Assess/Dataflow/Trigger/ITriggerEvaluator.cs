using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.Trigger
{
    public interface ITriggerEvaluator
    {
        bool IsSatisfied(TriggerRule rule, ref DataflowContext context, TrackingContext tracking);
    }
}
