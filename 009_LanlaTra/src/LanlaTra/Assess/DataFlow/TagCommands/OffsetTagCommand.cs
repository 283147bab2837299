/*
 * Takes the tags Subset finds in the first ParamArray[2] items of parameter 0 and adds them at
 * offset ParamArray[1]; for length 4 and offset 10, ranges within 0..3 land within 10..13.
 */
using System;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class OffsetTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var trace = tracking.GetTraceForParameter(0); // get the context so we can grab the tags and stuff
            if (trace == null)
                return null;

            var length = (int) context.ParamArray[2];
            var tagRanges = new TagRanges();
            tagRanges.Subset(trace.TopEvent.TagRanges, 0, length);

            // Nothing tagged in that span returns null.
            if (!tagRanges.HasTags()) return null;

            var retTagRanges = new TagRanges();
            retTagRanges.AddAndShiftTagRangeRight(tagRanges, (int) context.ParamArray[1]);
            return retTagRanges;
        }
    }
}
