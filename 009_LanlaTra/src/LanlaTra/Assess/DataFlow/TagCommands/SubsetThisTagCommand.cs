/*
 * Gives the tags of a piece cut from the instance itself, with parameter 0 as start and parameter
 * 1 as length, or null when the instance is untracked.
 */
using System;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Assess.DataFlow.Tracking;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class SubsetThisTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var trace = tracking.GetTraceForThis();
            if (trace is null)
            {
                return null;
            }

            var newTagRanges = new TagRanges();
            var start = (int)context.ParamArray[0];
            var length = (int)context.ParamArray[1];

            newTagRanges.Subset(trace.TopEvent.TagRanges, start, length);

            return newTagRanges;
        }
    }
}
