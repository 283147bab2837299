/*
 * Takes the subset of parameter 0's tags between 0 and ParamArray[2] and shifts it right by
 * ParamArray[1]. It returns null when parameter 0 has no trace or the subset carries no tags.
 */
using System;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Assess.DataFlow.Tracking;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    /// <summary>
    /// Summary description for OffsetTagCommand
    /// </summary>
    public class OffsetTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
			AssessTrace previousTrace = tracking.GetTraceForParameter(0);
			if (previousTrace != null)
			{
				// Both the bound and the shift are unboxed as Int32, so a boxed value of any other
				// type throws.
				Int32 offset = (Int32)context.ParamArray[2];
				TagRanges sourceTagRanges = new TagRanges();
				sourceTagRanges.Subset(previousTrace.TopEvent.TagRanges, 0, offset);
				if (!sourceTagRanges.HasTags())
				{
					return null;
				}

				Int32 newOffset = (Int32)context.ParamArray[1];
				TagRanges returnTagRanges = new TagRanges();
				returnTagRanges.AddAndShiftTagRangeRight(sourceTagRanges, newOffset);
				return returnTagRanges;
			}
            return null;
        }
    }
}
