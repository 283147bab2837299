/*
 * Computes tags for inserting a string into the instance at the index given in parameter 0. The
 * instance's tags are opened up by the text's length, and the inserted text's tags are added at
 * the index. The text comes from calling ToString on parameter 1. Null or empty text returns null
 * before either trace is read.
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
    public class InsertTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            TagRanges result = null;
            AssessTrace assessTrace = null;
            string text = context.ParamArray[1]?.ToString();
            bool isEmpty = string.IsNullOrEmpty(text);
            if (!isEmpty)
            {
                var index = (int)context.ParamArray[0];
                assessTrace = tracking.GetTraceForThis();
                bool isThisUntracked = assessTrace == null;
                if(!isThisUntracked)
                {
                    result = new TagRanges();
                    result.AddTagRanges(assessTrace.TopEvent.TagRanges);
                    // Opens a gap of text.Length at the index so that instance tags after the
                    // insert point stay aligned with their characters.
                    result.Insert(index, text.Length);
                }
                bool isParameterTracked = tracking.IsParameterTracked(1);
                if (isParameterTracked)
                {
                    AssessTrace traceForParameter = tracking.GetTraceForParameter(1);
                    bool hasParameterTrace = traceForParameter != null;
                    if (hasParameterTrace)
                    {
                        // Covers the case where only the inserted text is tracked.
                        if(result == null)
                        {
                            result = new TagRanges();
                        }
                        // The index serves as the shift for the inserted text's tags.
                        result.AddAndShiftTagRangeRight(traceForParameter.TopEvent.TagRanges, index);
                    }
                }
            }
            return result;
        }
    }
}
