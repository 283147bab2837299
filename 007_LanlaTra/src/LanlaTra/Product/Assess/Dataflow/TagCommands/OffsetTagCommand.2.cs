/*
 * Copies the tags from the first part of a tracked source into a destination at a given position.
 * The tags in the first ParamArray[2] positions of argument 0 are kept and then shifted right by
 * ParamArray[1]. For example, a count of 4 with position 10 moves tags at 0 to 3 onto 10 to 13.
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
            var assessTrace = tracking.GetTraceForParameter(0);

            if (assessTrace == null)
            {
                return null;
            }

            var offset = (int)context.ParamArray[2];
            TagRanges tagRanges = null;

            var cloneSourceTagRanges = assessTrace.TopEvent.TagRanges;
            tagRanges = new TagRanges();
            tagRanges.Subset(cloneSourceTagRanges, 0, offset);
            // If the copied part of the source has no tags, the result is null rather than an
            // empty set.
            if (!tagRanges.HasTags())
            {
                return null;
            }

            var position = (int)context.ParamArray[1];
            var destinationTagRanges = new TagRanges();
            destinationTagRanges.AddAndShiftTagRangeRight(tagRanges, position);

            return destinationTagRanges;
        }
    }
}
