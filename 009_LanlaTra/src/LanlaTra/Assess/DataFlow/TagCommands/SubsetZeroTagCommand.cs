/*
 * Gives the tags of the instance's leading part, from index 0 over the length in parameter 0.
 */
using System;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Assess.DataFlow.Tracking;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class SubsetZeroTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            AssessTrace trace = tracking.GetTraceForThis();

            if (trace is null)
            {
                return null;
            }

            int length = (int)context.ParamArray[0];

            // A zero length leaves nothing, and an untracked instance has no tags; both return
            // null.
            if (length == 0)
            {
                return null;
            }

            TagRanges newTagRanges = new TagRanges();

            newTagRanges.Subset(trace.TopEvent.TagRanges, 0, length);

            return newTagRanges;
        }
    }
}
