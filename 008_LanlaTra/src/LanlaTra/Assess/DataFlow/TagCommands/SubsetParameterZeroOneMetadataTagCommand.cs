using LanlaTra.Sensors.DataFlow;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    /// <summary>
    /// A tag command which subsets parameter zero and copies it to contents of
    /// the context metadata and the return value.
    /// </summary>
    public class SubsetParameterZeroOneMetadataTagCommand : ITagCommand
    {
        /// <summary>
        /// Calculates the tag ranges from <paramref name="context"/> and
        /// <paramref name="tracking"/>.
        /// </summary>
        /// <param name="context">
        /// The data flow context for the current support point.
        /// </param>
        /// <param name="tracking">
        /// The tracking context for the current support point.
        /// </param>
        /// <returns>
        /// The calculated tag ranges.
        /// </returns>
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            // Tags come from the instance itself, not a parameter; an untracked instance yields
            // null.
            var trace = tracking.GetTraceForThis();
            if (trace == null) return null;
            // Metadata must be exactly two longs, start then length; anything else yields null.
            if (context.Metadata is long[] metadataValues == false || metadataValues.Length != 2) return null;

            var ranges = new TagRanges();
            // The casts from long truncate without a range check, so values beyond int range wrap.
            int index = (int) metadataValues[0];
            int length = (int) metadataValues[1];
            ranges.Subset(trace.TopEvent.TagRanges, index, length);
            return ranges;
        }
    }
}
