/*
 * Gives the returned string one range covering all of its characters for each range on the
 * target's trace, so a tag anywhere in the source applies to the whole result. It returns null
 * when the target is untracked or the result is null or empty.
 */
using System;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Assess.DataFlow.Tracking;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    /// <summary>
    /// Summary description for SourceTagCommand
    /// </summary>
    public class SourceTagCommand : ITagCommand
    {
        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            AssessTrace returnTrace = tracking.GetTraceForThis();
            if (returnTrace != null)
            {
                TagRanges returnRange = null;
                String returnString = context.ReturnObject as String;
                if (!String.IsNullOrEmpty(returnString))
                {
                    TagRanges workingRanges = returnTrace.TopEvent.TagRanges;
                    returnRange = new TagRanges();
                    for (Int32 rangeIndex = 0; rangeIndex < workingRanges.TagRangeList.Count; rangeIndex++)
                    {
                        // One full-length range is added per source range. For example, a
                        // 5-character result with two source ranges gets two ranges spanning 0–4.
                        returnRange.AddTagRange(0, returnString.Length - 1, workingRanges.TagRangeList[rangeIndex].Tag);
                    }
                }

                return returnRange;
            }
            return null;
        }
    }
}
