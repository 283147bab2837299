/*
 * Returns the tags of "this" for the slice that starts at parameter 0 and runs parameter 1
 * characters, so start 3 with count 2 keeps the tags over those two characters. It returns null
 * when "this" has no trace.
 */
using LanlaTra.Product.Assess.Dataflow.TagCommands;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Instrumentation;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class SubsetThisTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            var traceThis = tracking.GetTraceForThis();
            if (traceThis == null)
            {
                return null;
            }
            
            var destinationTags = new TagRanges();
            var startValue = (int) context.ParamArray[0];
            var count = (int) context.ParamArray[1];
            destinationTags.Subset(traceThis.TopEvent.TagRanges, startValue, count);
            return destinationTags;
        }
    }
}
