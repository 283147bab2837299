/*
 * Derives the tag ranges of a substring that runs from a start index to the end of the tagged
 * text. It reads the start from parameter 0 and finds the highest Stop among the tag ranges of the
 * string's own trace. It then asks Subset on a fresh TagRanges for the span from the start up to
 * that Stop.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    /// <summary>
    /// The purpose of this command is to resolve for the methods: substring(int beginIndex) and substr(int start)
    /// both take the form of substr(int param0)
    /// </summary>
    public class SubsetZeroTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var trace = tracking.GetTraceForThis();
            if (trace == null)
                return null;
            var obj = context.ParamArray[0];
            // The null check comes before the unboxing below, since casting a null object to int
            // would throw.
            if (obj == null)
                return null;
            int param0;
            param0 = (int)context.ParamArray[0];
            if (param0 < 0)
                return null;
            var thisTrace = tracking.GetTraceForThis();
            TagRanges thisTagRanges = null;
            List<TagRange> thisTagRangeList;
            if (thisTrace == null)
            {
                thisTagRangeList = null;
            }
            else
            {
                var topEvent = thisTrace.TopEvent;
                if (topEvent == null)
                {
                    thisTagRangeList = null;
                }
                else
                {
                    var tagRanges = topEvent.TagRanges;
                    thisTagRangeList = tagRanges?.TagRangeList;
                }
            }

            // Without a tag range list there is nothing to cut, so null is returned.
            if (thisTagRangeList == null) return thisTagRanges;
            // First, take into account what the last tag range is.
            var solution = -1;
            // The largest Stop marks the end of the last tagged span; an empty list leaves -1, and
            // the check below then returns null.
            foreach (var tagRange in thisTrace.TopEvent.TagRanges.TagRangeList) 
                if (tagRange.Stop > solution)
                    solution = tagRange.Stop;
            if (solution <= -1) return thisTagRanges;
            thisTagRanges = new TagRanges();
            var output = thisTagRanges;
            var topEvent1 = trace.TopEvent;
            TagRanges tagRanges1;
            if (topEvent1 == null)
            {
                tagRanges1 = null;
            }
            else
            {
                tagRanges1 = topEvent1.TagRanges;
            }

            // The length reaches the inclusive end: ranges ending at 9 with a start of 3 give
            // Subset(ranges, 3, 7).
            output.Subset(tagRanges1, param0, solution + 1 - param0);
            return thisTagRanges;
        }
    }
}
