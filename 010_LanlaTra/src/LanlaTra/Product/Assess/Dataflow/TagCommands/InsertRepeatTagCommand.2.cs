/*
 * Computes tags for a text that is inserted a given number of times into the instance at an index.
 * Parameter 0 is the index, parameter 1 is the text and parameter 2 is the repeat count. The
 * instance's tags are opened up by the full inserted length. The text's tags are then added once
 * per copy. Either part can be missing, and the result is null only when neither is tracked.
 */
using System;
using DalteNo.Utilities;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using LanlaTra.Utilities.Reflection;
using DalteNo.Logs;

namespace LanlaTra.Product.Assess.DataFlow.TagCommands
{
    public class InsertRepeatTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            TagRanges result = null;
            AssessTrace traceForThis = null;
            int newEnd = 0;
            int count = (int)context.ParamArray[2];
            if (count <= 0)
            {
                return null;
            }
            string text = context.ParamArray[1]?.ToString();
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            var index = (int)context.ParamArray[0];
            result = null;
            traceForThis = tracking.GetTraceForThis();

            if(traceForThis != null)
            {
                result = new TagRanges();
                result.AddTagRanges(traceForThis.TopEvent.TagRanges);
                // Opens a gap sized for all copies; for example, text "ab" repeated 3 times gives
                // 6.
                result.Insert(index, text.Length * count);
            }

            if (!tracking.IsParameterTracked(1))
            {
                return result;
            }
            AssessTrace traceForParameter = tracking.GetTraceForParameter(1);
            if (traceForParameter == null)
            {
                return result;
            }
            // The instance may be untracked while the text is tracked, so the result can hold only
            // the text's tags.
            if (result == null)
            {
                result = new TagRanges();
            }
            for (int j = 0; j < count; j++)
            {
                // Copy j begins at index + text.Length * j; for example, index 5 and text "ab"
                // give 5, 7 and 9.
                newEnd = index + text.Length * j;
                result.AddAndShiftTagRangeRight(traceForParameter.TopEvent.TagRanges, newEnd);
            }
            return result;
        }
    }
}
