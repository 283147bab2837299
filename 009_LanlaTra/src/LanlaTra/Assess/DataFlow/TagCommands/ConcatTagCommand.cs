/*
 * Builds the tag ranges for the result of joining every string argument in order, placing each
 * tracked argument's ranges at the offset where its text begins.
 */
using System;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class ConcatTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var tagRanges = new TagRanges();
            var index = 0;
            for (var i = 0; i < context.ParamArray.Length; i++)
            {
                var s = context.ParamArray[i] as string;
                // Null or non-string arguments are skipped and do not move the offset.
                if(s == null)
                    continue;
                if (tracking.IsParameterTracked(i))
                {
                    // handle object that is a string
                    var trace = tracking.GetTraceForParameter(i);
                    if (trace != null)
                    {
                        tagRanges.AddAndShiftTagRangeRight(trace.TopEvent.TagRanges, index);
                    }
                }

                // The offset grows by every string's length, tracked or not; for arguments "ab"
                // and "cd", the second one's ranges are added at offset 2.
                index += s.Length;
            }

            return tagRanges;
        }
    }
}
