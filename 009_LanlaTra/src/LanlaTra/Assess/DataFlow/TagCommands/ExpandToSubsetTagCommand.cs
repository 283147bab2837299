/*
 * Takes every tag on the instance object and applies it over the span ParamArray[1] to
 * ParamArray[1] + ParamArray[2] - 1, discarding the original positions.
 */
using System;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class ExpandToSubsetTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var trace = tracking.GetTraceForThis();
            if (trace == null) // return or just assert for now
                return null;

            var length = (int) context.ParamArray[2];
            // A zero length means an empty span, so no ranges are returned.
            if (length == 0)
                return null;

            var start = (int) context.ParamArray[1];
            var tagRanges = trace.TopEvent.TagRanges;

            var tr = new TagRanges();

            // For start 2 and length 3 each range is 2..4.
            var stop = start + length - 1;

            for (var i = 0; i < tagRanges.TagRangeList.Count; i++)
            {
                tr.AddTagRange(start, stop, tagRanges.TagRangeList[i].Tag);
            }
            return tr;
        }
    }
}
