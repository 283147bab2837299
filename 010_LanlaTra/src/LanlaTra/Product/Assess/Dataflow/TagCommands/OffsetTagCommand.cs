using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// This class implements ITagCommand to perform tag propagation logic to
    /// offset a section of string tracked.
    /// </summary>
    public class OffsetTagCommand : ITagCommand
    {
        /// <summary>
        /// Executes the tag command.
        /// </summary>
        /// <param name="context">The Data Flow context.</param>
        /// <param name="tracking">The Tracking context.</param>
        /// <returns>A TagRanges object.</returns>
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            if (tracking.GetTraceForParameter(0) is not { } trace) return null;

            var index = (int)context.ParamArray[2];

            var tagRangesOri = new TagRanges();
            // Only tags on the first index characters are kept; Subset with start 0 and length
            // index.
            tagRangesOri.Subset(trace.TopEvent.TagRanges, 0, index);
            // With no tags in that prefix there is nothing to move, so null is returned rather
            // than an empty set.
            if (!tagRangesOri.HasTags()) return null;

            var increment = (int)context.ParamArray[1];

            var tagRangesNew = new TagRanges();
            // The kept prefix is moved right by the increment, e.g. tags at 0..2 with an increment
            // of 5 land at 5..7.
            tagRangesNew.AddAndShiftTagRangeRight(tagRangesOri, increment);

            return tagRangesNew;
        }
    }
}
