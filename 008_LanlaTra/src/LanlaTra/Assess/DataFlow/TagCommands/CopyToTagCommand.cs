/*
 * Carries the current object's tags into a target for a copy call: the ranges between parameter 0
 * and parameter 3 are cut from this object's trace and shifted right by parameter 2.
 */
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class CopyToTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            AssessTrace trace = tracking.GetTraceForThis();

            if (trace == null)
            {
                return null;
            }

            int startIndex = (int) context.ParamArray[0];
            int stopIndex = (int) context.ParamArray[3];

            TagRanges sourceTags = new TagRanges();
            sourceTags.Subset(trace.TopEvent.TagRanges, startIndex, stopIndex);

            // An empty subset returns null rather than an empty TagRanges.
            if (!sourceTags.HasTags())
            {
                return null;
            }

            int targetStart = (int) context.ParamArray[2];

            TagRanges tags = new TagRanges();
            tags.AddAndShiftTagRangeRight(sourceTags, targetStart);
            return tags;
        }
    }
}
