/*
 * Trims the tags of a string builder whose length is set, keeping the part from index 0 over the
 * new length in parameter 0.
 */
using System;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Assess.DataFlow.Tracking;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class StringBuilderSetLengthCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            int totalLength = (int)context.ParamArray[0];

            // A length of zero, or a trim that leaves no tags, yields null instead of an empty
            // range set.
            if (totalLength != 0)
            {
                var newTagRanges = new TagRanges();
                // subset from 0 to totalLength
                newTagRanges.Subset(tracking.PreviousTraces[0].TopEvent.TagRanges, 0, totalLength);

                return newTagRanges.HasTags() ? newTagRanges : null;
            }

            return null;
        }
    }
}
