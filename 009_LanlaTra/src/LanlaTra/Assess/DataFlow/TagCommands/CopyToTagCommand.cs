/*
 * Moves the instance object's tags for a copied span: ranges are taken by Subset from
 * ParamArray[0] for ParamArray[3] items, then added at offset ParamArray[2], where the span lands.
 */
using System;
using DalteNo.Utilities;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class CopyToTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var trace = tracking.GetTraceForThis();
            if (trace == null) // return or just assert for now
                return null;

            var startIndex = (int) context.ParamArray[0];
            var destinationIndex = (int)context.ParamArray[2];
            var length = (int)context.ParamArray[3];

            var tagRanges = new TagRanges();
            tagRanges.Subset(trace.TopEvent.TagRanges, startIndex, length);

            // An empty subset returns null rather than an empty TagRanges object.
            if (!tagRanges.HasTags()) return null;

            var retTagRanges = new TagRanges();
            retTagRanges.AddAndShiftTagRangeRight(tagRanges,destinationIndex);
            return retTagRanges;
        }
    }
}
