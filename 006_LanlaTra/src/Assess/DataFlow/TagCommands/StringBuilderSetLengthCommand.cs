/*
 * After SetLength, keeps only those tags of the first previous trace that fall within the first
 * new-length characters. A length of 0, or a subset with no tags, yields null.
 */
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class StringBuilderSetLengthCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var lengthValue = (int) context.ParamArray[0];
            if (lengthValue == 0)
            {
                return null;
            }

            var destinationTags = new TagRanges();
            destinationTags.Subset(tracking.PreviousTraces[0].TopEvent.TagRanges, 0, lengthValue);
            if (destinationTags.HasTags())
            {
                return destinationTags;
            }
            return null;
        }
    }
}
