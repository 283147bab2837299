/*
 * Keeps the tags of a string or char array from a start index to its end. Parameter 1 must be a
 * non-negative int, and the kept length is the data length minus that start.
 */
using System;
using LanlaTra.Assess.DataFlow.Actions;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands;

public class SubsetOneTagCommand : ITagCommand
{
    public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
    {
        var trace = tracking.GetTraceForParameter(0);
        if (trace == null)
            return null;

        if (context.ParamArray[1] is not int subsetStart)
            return null;
        if (subsetStart < 0)
            return null;

        object dataObj = context.ParamArray[0];
        if (!(dataObj is string || dataObj is char[]))
            return null;

        var subsetLength = -1;
        if (dataObj is string dataStr)
            subsetLength = dataStr.Length - subsetStart;
        else if (dataObj is char[] dataChars)
            subsetLength = dataChars.Length - subsetStart;

        // For "hello" and start 2 the length is 3, covering 2 through 4; start 5 gives length 0
        // and still subsets, while start 6 gives -1 and returns null.
        if (subsetLength < 0)
            return null;

        var subsetTags = new TagRanges();
        subsetTags.Subset(trace.TopEvent.TagRanges, subsetStart, subsetLength);

        return subsetTags;
    }
}
