using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// This class implements ITagCommand to perform tag propagation logic to
    /// Expand a section of string tracked.
    /// </summary>
    public class ExpandToSubsetTagCommand : ITagCommand
    {
        /// <summary>
        /// Executes the tag command.
        /// </summary>
        /// <param name="context">The Data Flow context.</param>
        /// <param name="tracking">The Tracking context.</param>
        /// <returns>A TagRanges object.</returns>
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            if (tracking.GetTraceForThis() is not { } trace) return null;

            var length = (int)context.ParamArray[2];
            // A zero length expands nothing, so no ranges are produced instead of an empty span.
            if (length == 0) return null;

            var start = (int)context.ParamArray[1];

            var sourceTagRanges = trace.TopEvent.TagRanges;
            var tagRangesNew = new TagRanges();

            // Stop is inclusive, so a length of 3 starting at 4 marks positions 4 through 6.
            var stop = start + length - 1;
            // Every source tag is spread over the whole expanded span, whatever its original
            // position; only the tag identities carry over.
            foreach (var tagRange in sourceTagRanges.TagRangeList)
            {
                tagRangesNew.AddTagRange(start, stop, tagRange.Tag);
            }

            return tagRangesNew;
        }
    }
}
