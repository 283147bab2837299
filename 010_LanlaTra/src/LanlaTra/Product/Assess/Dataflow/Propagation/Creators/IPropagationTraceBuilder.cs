using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.TagCommands;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.Creators
{
    public interface IPropagationTraceBuilder
    {
        AssessEvent CreateEvent(DataflowRule rule, ref DataflowContext context, TrackingContext tracking, ITagCommand tagCommand);
        AssessTrace Create(DataflowRule rule, ref DataflowContext context, TrackingContext tracking, ITagCommand tagCommand);
    }
}
