using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Builders
{
    /// <summary>
    /// Creates the event of the dangerous call (the sink) that a satisfied trigger rule reports.
    /// </summary>
    public interface ITriggerEventBuilder
    {
        AssessEvent Create(TriggerRule rule, ref DataflowContext context, TrackingContext tracking);
    }
}
