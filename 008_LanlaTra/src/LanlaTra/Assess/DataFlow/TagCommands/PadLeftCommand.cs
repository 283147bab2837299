/*
 * Shifts the target string's tags right by the number of characters a left pad adds. When the
 * requested width does not exceed the current length, the tags are copied unchanged. It returns
 * null when the target has no trace.
 */
using System;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Assess.DataFlow.Tracking;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    /// <summary>
    /// Summary description for PadLeftCommand
    /// </summary>
    public class PadLeftCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            AssessTrace returnTrace = tracking.GetTraceForThis();
            if (returnTrace != null)
            {
                TagRanges returnTagRanges = new TagRanges();
                Int32 totalPaddingWidth = (Int32)context.ParamArray[0];
                String strBuilder = (String)context.ThisObject;
                // Padding happens only when the width is larger than the current length. For
                // example, width 10 on a 6-character string shifts every range by 4.
                if (totalPaddingWidth > strBuilder.Length)
                {
                    Int32 offset = totalPaddingWidth - strBuilder.Length;
                    returnTagRanges.AddAndShiftTagRangeRight(returnTrace.TopEvent.TagRanges, offset);
                }
                else
                {
                    returnTagRanges.AddTagRanges(returnTrace.TopEvent.TagRanges);
                }

                return returnTagRanges;
            }
            return null;
        }
    }
}
