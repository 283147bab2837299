/*
 * Computes the tags left on the instance after a remove call, by copying its current ranges and
 * cutting out the removed span.
 */
using System;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Assess.DataFlow.Tracking;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class RemoveTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var trace = tracking.GetTraceForThis();
            if (trace is null)
            {
                // An untracked instance has no tags to adjust.
                return null;
            }

            // per MSDN, StringBuilder.Remove(startIndex, length) specifies "length" rather than an "end index"
            var startIndex = (int)context.ParamArray[0];
            var length = (int)context.ParamArray[1];
            var returnValueRangesToMoveRight = new TagRanges();

            returnValueRangesToMoveRight.AddTagRanges(trace.TopEvent.TagRanges);
            // The second bound is the last removed index: start 2 with length 3 cuts indices 2
            // through 4.
            returnValueRangesToMoveRight.Remove(startIndex, startIndex + length - 1);

            return returnValueRangesToMoveRight;
        }
    }
}
