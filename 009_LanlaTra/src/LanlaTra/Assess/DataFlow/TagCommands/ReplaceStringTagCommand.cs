/*
 * Builds the tags of a string replace result from the tags of the original string and those of the
 * replacement value in parameter 1, leaving the placement of ranges to TagRanges.ReplaceString.
 */
using System;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Assess.DataFlow.Tracking;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class ReplaceStringTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var trace = tracking.GetTraceForThis();
            var newStringTrace = tracking.GetTraceForParameter(1);

            // Work is needed only when the original or the replacement carries tags.
            if (trace is null && newStringTrace is null)
            {
                return null;
            }

            // per MSDN, the "this" parameter for "string.Replace(string,string)" is a System.String
            var newTagRanges = new TagRanges();

            // An untracked side contributes an empty range set, so the other side's tags still
            // flow through.
            var stringObjectTags = (trace is null) ? new TagRanges() : trace.TopEvent.TagRanges;
            var newStringTags = (newStringTrace is null) ? new TagRanges() : newStringTrace.TopEvent.TagRanges;

            newTagRanges.ReplaceString(stringObjectTags, context.ThisObject as string, context.ParamArray[0] as string, context.ParamArray[1] as string, newStringTags, 0, 0);

            return newTagRanges;
        }
    }
}
