/*
 * Takes the tags on parameter 0 for its first parameter-2 characters and shifts them right by
 * parameter 1.
 */
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class OffsetTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var traceParam = tracking.GetTraceForParameter(0);
            // An untraced parameter 0 gives null.
            if (traceParam == null)
            {
                return null;
            }

            var tempTags = new TagRanges();
            var valueLength = context.ParamArray[2];
            tempTags.Subset(traceParam.TopEvent.TagRanges, 0, (int) valueLength);
            // A slice with no tags yields null rather than an empty TagRanges.
            if (!tempTags.HasTags())
            {
                return null;
            }

            var offsetTags = context.ParamArray[1];
            var destTags = new TagRanges();
            destTags.AddAndShiftTagRangeRight(tempTags, (int) offsetTags);
            return destTags;
        }
    }
}
