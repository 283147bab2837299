/*
 * Moves the first argument's leading tags to a new position. Tags within the first N positions (N
 * from the third argument) are cut out and shifted right by the offset in the second argument. An
 * untracked argument, or no tags in that span, gives null.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    public class OffsetTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            TagRanges tag0 = null;

            for (
                var trace = tracking.GetTraceForParameter(0);
                trace != null;
                trace = null
            )
            {
                bool carryTag = true;

                var length0 = (int)context.ParamArray[2];
                tag0 = new TagRanges();
                // For example, length 4 keeps only tags within positions 0..3 before the shift.
                tag0.Subset(trace.TopEvent.TagRanges, 0, length0);

                if (tag0.HasTags())
                {
                    carryTag = false;
                }

                if (carryTag)
                {
                    return null;
                }

                var offset = (int)context.ParamArray[1];

                var result = new TagRanges();
                result.AddAndShiftTagRangeRight(tag0, offset);

                return result;
            }

            return null;
        }
    }
}
