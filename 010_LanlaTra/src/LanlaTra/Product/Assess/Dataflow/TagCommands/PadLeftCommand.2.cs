/*
 * Computes tags for left padding of the instance string. When padding is added, the instance's
 * tags move right by the number of pad characters; otherwise they are copied unchanged. An
 * untracked instance yields null.
 */
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using System;
using DalteNo.Utilities;

namespace LanlaTra.Product.Assess.DataFlow.TagCommands
{
    public class PadLeftCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            int totalWidth = 0;
            string text = null;
            AssessTrace traceForThis = tracking.GetTraceForThis();
            if (traceForThis == null)
            {
                return null;
            }
            var tagRanges = new TagRanges();
            totalWidth = (int)context.ParamArray[0];
            text = (string)context.ThisObject;
            // A width no greater than the current length adds no padding, so positions stay as
            // they are.
            if (totalWidth <= text.Length)
            {
                tagRanges.AddTagRanges(traceForThis.TopEvent.TagRanges);
            }
            else
            {
                // For example, "abc" padded to width 8 gives a shift of 5.
                var shiftAmount = totalWidth - text.Length;
                tagRanges.AddAndShiftTagRangeRight(traceForThis.TopEvent.TagRanges, shiftAmount);
            }

            return tagRanges;
        }
    }
}
