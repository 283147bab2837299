/*
 * Computes tags for a copy of part of the first parameter. The tags for its first count positions,
 * where count is parameter 2, are moved by the offset in parameter 1. An untracked source, or a
 * slice with no tags, yields null.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Tracking;

namespace LanlaTra.Product.Assess.DataFlow.TagCommands
{
    public class OffsetTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            TagRanges tagRanges = null;
            AssessTrace traceForParameter = tracking.GetTraceForParameter(0);
            if (traceForParameter == null)
            {
                return null;
            }
            var count = (int)context.ParamArray[2];
            tagRanges = new TagRanges();
            // The slice always starts at 0 of the source.
            tagRanges.Subset(traceForParameter.TopEvent.TagRanges, 0, count);
            bool hasNoTags = !tagRanges.HasTags();
            if (hasNoTags)
            {
                return null;
            }
            var offset = (int)context.ParamArray[1];
            TagRanges shiftedTagRanges = new TagRanges();
            // For example, count 5 and offset 10 take the tags of positions 0..4 and pass 10 as
            // the shift.
            shiftedTagRanges.AddAndShiftTagRangeRight(tagRanges, offset);
            return shiftedTagRanges;
        }
    }
}
