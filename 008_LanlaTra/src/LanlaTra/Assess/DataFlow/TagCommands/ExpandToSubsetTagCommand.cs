/*
 * Applies every tag of the current object's trace to one span of the target, starting at parameter
 * 1 and running for parameter 2 positions, regardless of where the tags sat in the source.
 */
using System;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class ExpandToSubsetTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            AssessTrace trace = tracking.GetTraceForThis();

            if (trace == null)
            {
                return null;
            }            
            
            int length = (int)context.ParamArray[2];
            // A zero length gives null before any range is built.
            if (length == 0)
            {
                return null;
            }  
            
            int start = (int)context.ParamArray[1];

            // Stop is inclusive: start 2 and length 3 give the range 2-4.
            int stop = start + length - 1;

            TagRanges sourceTags = trace.TopEvent.TagRanges;

            TagRanges targetTags = new TagRanges();
            for (int tagIndex = 0; tagIndex < sourceTags.TagRangeList.Count; tagIndex++)
            {
                targetTags.AddTagRange(start, stop, sourceTags.TagRangeList[tagIndex].Tag);
            }

            return targetTags;
        }
    }
}
