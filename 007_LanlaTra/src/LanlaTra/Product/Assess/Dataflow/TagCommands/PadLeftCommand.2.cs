/*
 * Moves a tracked string's tags right by the padding that a left pad adds. The width comes from
 * the first argument. If the width does not exceed the string's length, the tags are copied
 * unchanged.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Tracking;

namespace LanlaTra.Product.Assess.DataFlow.TagCommands
{
    public class PadLeftCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var assessTrace = tracking.GetTraceForThis();
            if (assessTrace == null)
            {
                return null;
            }

            var destinationTagRanges = new TagRanges();
            var totalWidth = (int)context.ParamArray[0];
            var sourceString = (string)context.ThisObject;
            if (totalWidth <= sourceString.Length)
            {
                destinationTagRanges.AddTagRanges(assessTrace.TopEvent.TagRanges);
                return destinationTagRanges;
            }

            // The padding count is the width minus the length: "abc" padded to 8 moves a tag at 0
            // to 2 onto positions 5 to 7.
            var offset = totalWidth - sourceString.Length;
            destinationTagRanges.AddAndShiftTagRangeRight(assessTrace.TopEvent.TagRanges, offset);

            return destinationTagRanges;
        }
    }
}
