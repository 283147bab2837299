/*
 * Copies the target's tags and removes the span deleted by a remove call. It returns null when the
 * target is untracked.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Assess.DataFlow.Tracking;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    /// <summary>
    /// Summary description for RemoveTagCommand
    /// </summary>
    public class RemoveTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            AssessTrace returnTrace = tracking.GetTraceForThis();
            if (returnTrace != null)
            {
                Int32 idx = (Int32)context.ParamArray[0];
                Int32 len = (Int32)context.ParamArray[1];

                TagRanges returnTagRanges = new TagRanges();
                returnTagRanges.AddTagRanges(returnTrace.TopEvent.TagRanges);
                // ParamArray holds a start index and a count, and the end passed here is
                // inclusive. For example, idx 3 and len 4 remove positions 3 to 6.
                returnTagRanges.Remove(idx, idx + len - 1);
                return returnTagRanges;
            }
            return null;
        }
    }
}
