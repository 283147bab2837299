/*
 * Copies the tags of "this", then removes the span deleted by the call, where parameter 0 is the
 * start and parameter 1 the length.
 */
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class RemoveTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var trace = tracking.GetTraceForThis();
            if (trace == null)
            {
                return null;
            }
            var indexVal = (int)context.ParamArray[0];

            var lengthVal = (int)context.ParamArray[1];

            var destinationTags = new TagRanges();
            destinationTags.AddTagRanges(trace.TopEvent.TagRanges);

            // The stop index is inclusive, so removing 3 characters at index 5 clears 5..7.
            destinationTags.Remove(indexVal, indexVal + lengthVal - 1);

            return destinationTags;
        }
    }
}
