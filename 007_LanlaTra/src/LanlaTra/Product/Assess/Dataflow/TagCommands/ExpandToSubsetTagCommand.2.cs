/*
 * Gives every tag on the tracked object's top trace event one fixed span, starting at
 * ParamArray[1] and sized by ParamArray[2]. It returns null when the object has no trace or the
 * size is zero.
 */
using System;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Tracking;

namespace LanlaTra.Product.Assess.DataFlow.TagCommands
{
    public class ExpandToSubsetTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var assessTrace = tracking.GetTraceForThis();
            if (assessTrace == null)
            {
                return null;
            }

            var subsetDestination = (int)context.ParamArray[2];
            if (subsetDestination == 0)
            {
                return null;
            }

            var subsetSource = (int)context.ParamArray[1];
            var sourceTagRanges = assessTrace.TopEvent.TagRanges;
            var destinationTagRanges = new TagRanges();

            // This is the inclusive last position: a start of 3 and a size of 4 give 6, covering
            // positions 3 to 6.
            var lastPosition = subsetSource + subsetDestination - 1;
            for (var i = 0; i < sourceTagRanges.TagRangeList.Count; i++)
            {
                var currentTag = sourceTagRanges.TagRangeList[i];
                // Only the Tag value is carried over. The source range's own positions are
                // ignored, so every tag lands on the same span.
                destinationTagRanges.AddTagRange(subsetSource, lastPosition, currentTag.Tag);
            }

            return destinationTagRanges;
        }
    }
}
