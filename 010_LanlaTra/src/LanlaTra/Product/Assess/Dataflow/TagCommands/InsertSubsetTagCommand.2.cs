/*
 * Computes tags for inserting part of a char array into the instance. Parameter 0 is the insert
 * index, parameter 1 is the array, and parameters 2 and 3 are the start and count within it. The
 * instance's tags are opened up by count at the index. Then the array's tags for that slice are
 * placed at the index. A null or empty array yields null.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using System;
using LanlaTra.Utilities.Reflection;
using DalteNo.Utilities;
using DalteNo.Logs;

namespace LanlaTra.Product.Assess.DataFlow.TagCommands
{
    public class InsertSubsetTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            char[] array = context.ParamArray[1] as char[];
            if (array == null || array.Length == 0)
            {
                return null;
            }
            var index = (int)context.ParamArray[0];
            var start = (int)context.ParamArray[2];
            var count = (int)context.ParamArray[3];
            TagRanges result = null;
            AssessTrace traceForThis = tracking.GetTraceForThis();
            if (traceForThis != null)
            {
                result = new TagRanges();
                result.AddTagRanges(traceForThis.TopEvent.TagRanges);
                // The gap is sized by count, not by the array length, because only the slice is
                // inserted.
                result.Insert(index, count);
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
            if (result == null)
            {
                result = new TagRanges();
            }
            // The slice's tags are built into a separate TagRanges so the parameter's own trace is
            // left unmodified.
            TagRanges tagRanges = new TagRanges();
            tagRanges.Subset(traceForParameter.TopEvent.TagRanges, start, count);
            // The index is passed as the shift, so the slice's tags are placed at the insert
            // point.
            result.AddAndShiftTagRangeRight(tagRanges, index);
            return result;
        }
    }
}
