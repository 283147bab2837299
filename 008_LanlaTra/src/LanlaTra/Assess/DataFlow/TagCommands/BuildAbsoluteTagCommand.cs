/*
 * Builds tag ranges for a method's string return value by copying tags from tracked parameters
 * whose text appears in it. For each source pointer, it finds where that parameter's string first
 * occurs in the result and applies every tag of the trace's top event to that span. Returns null
 * when the result is empty or nothing was tagged.
 */
using System;
using LanlaTra.Model.Trace;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.Dataflow.TagCommands;
using LanlaTra.Product.Assess.Dataflow.Tracking;
namespace LanlaTra.Assess.DataFlow.TagCommands;

public class BuildAbsoluteTagCommand : ITagCommand
{
    private readonly DataPointer[] _sources;

    public BuildAbsoluteTagCommand(DataPointer[] sources)
    {
        _sources = sources;
    }

    public TagRanges? Execute(ref DataflowContext context, TrackingContext tracking)
    {
        var returnData = context.ReturnObject as string;
        var returnString = returnData;
        if (string.IsNullOrEmpty(returnString)) { return null; }

        TagRanges? tagRanges = new();
        foreach (var t in _sources)
        {
            var dataPointer = t;
            // Parameters the tracking context does not track are skipped and contribute no tags.
            if (!tracking.IsParameterTracked(dataPointer.ParameterIndex)) { continue; }

            var parameter = context.ParamArray[dataPointer.ParameterIndex];
            var existingTrace = tracking.GetTraceForParameter(dataPointer.ParameterIndex);

            ProcessParameter(parameter, existingTrace, returnString, tagRanges);
        }

        // An empty ranges object becomes null, so callers see no tagging.
        return !tagRanges.HasTags() ? null : tagRanges;
    }

    private void ProcessParameter(object parameter, AssessTrace? existingTrace, string returnData, TagRanges? tagRanges)
    {
        AssessEvent? topMethodEvent;

        if (parameter == null ||
            existingTrace == null ||
            string.IsNullOrEmpty(returnData) ||
            tagRanges == null)
        {
            return;
        }

        var parameterString = parameter.ToString();
        if (string.IsNullOrEmpty(parameterString))
        {
            return;
        }

        // Only the first ordinal match is tagged; parameter "ab" in "xabab" gives start 1.
        var startIndex = returnData.IndexOf(parameterString, StringComparison.Ordinal);
        if ((topMethodEvent = existingTrace.TopEvent) == null || startIndex == -1)
        {
            return;
        }

        foreach (var tagRange in topMethodEvent.TagRanges.TagRangeList)
        {
            // The end index is inclusive: start 1 with length 2 gives range 1 to 2.
            tagRanges.AddTagRange(startIndex, startIndex + parameterString.Length - 1, tagRange.Tag);
        }
    }
}
