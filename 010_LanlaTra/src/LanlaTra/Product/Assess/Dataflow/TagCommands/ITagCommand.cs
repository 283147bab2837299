using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    public interface ITagCommand
    {
        TagRanges Execute(ref DataflowContext context, TrackingContext tracking);
    }
}
