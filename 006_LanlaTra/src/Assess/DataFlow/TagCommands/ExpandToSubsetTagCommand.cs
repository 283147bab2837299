/*
 * Gives every tag on the traced "this" value one range that starts at call parameter 1 and runs
 * for parameter 2 characters. It returns null when "this" has no trace or the count is 0.
 */
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class ExpandToSubsetTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var trace = tracking.GetTraceForThis();
            if (trace == null)
            {
                return null;
            }
            var trimCount = (int)context.ParamArray[2];
            //If count is 0, nothing changed, just return what we got.
            if (trimCount == 0)
            {
                return null;
            }
            var sourceTags = trace.TopEvent.TagRanges;
            var newTags = new TagRanges();

            var tempCount = (int)context.ParamArray[1];

            // The stop index is inclusive, so a start of 3 with a count of 4 gives the range 3..6.
            var rightMostTag = tempCount + trimCount - 1;

            for (var x = 0; x < sourceTags.TagRangeList.Count; x++)
            {
                newTags.AddTagRange(tempCount, rightMostTag, sourceTags.TagRangeList[x].Tag);
            }
            return newTags;
        }
    }
}
