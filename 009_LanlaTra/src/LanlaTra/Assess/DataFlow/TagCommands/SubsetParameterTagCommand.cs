/*
 * Gives the tags of a piece cut from the string in parameter 0, with parameter 1 as start and
 * parameter 2 as length.
 */
using System;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Assess.DataFlow.Tracking;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class SubsetParameterTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            // Both the tracked check and the trace lookup must pass before any ranges are built;
            // otherwise no ranges are returned.
            if (!tracking.IsParameterTracked(0))
            {
                return null;
            }

            AssessTrace trace = tracking.GetTraceForParameter(0);

            if (trace is null)
            {
                return null;
            }

            var newTagRanges = new TagRanges();
            var start = (int)context.ParamArray[1];
            var length = (int)context.ParamArray[2];

            newTagRanges.Subset(trace.TopEvent.TagRanges, start, length);

            return newTagRanges;
        }
    }
}
