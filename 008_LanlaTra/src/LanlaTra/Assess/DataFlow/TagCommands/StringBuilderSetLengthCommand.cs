/*
 * Keeps only the tags within the first newLength characters after a string builder's length is
 * set. It returns null when the new length is zero or no tagged range remains.
 */
using System;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Assess.DataFlow.Tracking;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    /// <summary>
    /// Summary description for StringBuilderSetLengthCommand
    /// </summary>
    public class StringBuilderSetLengthCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            Int32 newLength = (Int32)context.ParamArray[0];
            if (newLength != 0)
            {
                TagRanges returnTagRanges = new TagRanges();
                // PreviousTraces[0] is read without a count or null check, so this command
                // requires a prior trace to be present.
                returnTagRanges.Subset(tracking.PreviousTraces[0].TopEvent.TagRanges, 0, newLength);

                if (returnTagRanges.HasTags())
                {
                    return returnTagRanges;
                }
            }

            return null;
        }
    }
}
