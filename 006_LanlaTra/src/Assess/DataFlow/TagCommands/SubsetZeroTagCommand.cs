/*
 * Keeps the tags of "this" that fall within its first parameter-0 characters, a slice taken from
 * index 0.
 */
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class SubsetZeroTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var traceThis = tracking.GetTraceForThis();
            // An untraced "this" yields null.
            if (traceThis == null)
            {
                return null;
            }
            var thisCount = (int) context.ParamArray[0];
            if (thisCount == 0)
            {
                // StringBuilder is empty, can't carry tags, so return no tags
                return null;
            }

            var destinationTags = new TagRanges();
            destinationTags.Subset(traceThis.TopEvent.TagRanges, 0, thisCount);
            return destinationTags;
        }
    }
}
