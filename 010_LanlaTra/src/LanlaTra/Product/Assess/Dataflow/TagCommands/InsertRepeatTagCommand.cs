/*
 * Propagates tags for inserting a string repeated a count of times into a tracked target: the
 * target's tags make room for the inserted block, then the source's tags are copied once per
 * repetition. Returns null when the count is not positive or the source is empty, and returns only
 * the target's tags when the source is untracked.
 */
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// This class implements ITagCommand to perform tag propagation logic for string repeat.
    /// </summary>
    public class InsertRepeatTagCommand : ITagCommand
    {
        /// <summary>
        /// Executes the tag command.
        /// </summary>
        /// <param name="context">The Data Flow context.</param>
        /// <param name="tracking">The Tracking context.</param>
        /// <returns>A TagRanges object.</returns>
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            var index = (int)context.ParamArray[2];
            if (index <= 0) return null;

            if (context.ParamArray[1]?.ToString() is not { } source || string.IsNullOrEmpty(source)) return null;

            var thisIndex = (int)context.ParamArray[0];

            TagRanges sourceTagRanges = null;

            if (tracking.GetTraceForThis() is { } tracePrime)
            {
                sourceTagRanges ??= new TagRanges();
                sourceTagRanges.AddTagRanges(tracePrime.TopEvent.TagRanges);
            }

            // Source "ab" repeated 3 times at index 2 makes a 6-character gap; skipped when the
            // target is untracked.
            sourceTagRanges?.Insert(thisIndex, source.Length * index);

            if (!tracking.IsParameterTracked(1)) return sourceTagRanges;

            if (tracking.GetTraceForParameter(1) is not { } sourTrace) return sourceTagRanges;

            // Created here so that a tracked source alone still yields a result.
            sourceTagRanges ??= new TagRanges();

            for (var ix = 0; ix < index; ++ix)
            {
                // In that example, the copies land at offsets 2, 4 and 6.
                sourceTagRanges.AddAndShiftTagRangeRight(sourTrace.TopEvent.TagRanges, thisIndex + source.Length * ix);
            }

            return sourceTagRanges;

        }
    }
}
