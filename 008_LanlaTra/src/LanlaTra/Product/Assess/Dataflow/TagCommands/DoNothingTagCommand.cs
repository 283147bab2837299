/*
 * A tag command that propagates nothing: Execute always returns null, so no tag ranges are
 * produced.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    public class DoNothingTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            return null;
        }
    }
}
