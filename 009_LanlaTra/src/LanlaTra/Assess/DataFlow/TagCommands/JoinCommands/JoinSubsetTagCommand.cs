/*
 * Tracks tags through a join of part of the string array in parameter 1, with parameter 0 as
 * separator, parameter 2 as first index and parameter 3 as element count.
 */
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Assess.DataFlow.Tracking;

namespace LanlaTra.Assess.DataFlow.TagCommands.JoinCommands
{
	/* 
	 * Method joins a sub-array of stringArray with a separator included between elements
	 * 
	 * Implements:
	 * String.Join (String, String[], Int32, Int32)
	 */
    public class JoinSubsetTagCommand : BaseJoinTagCommand
    {
        public JoinSubsetTagCommand()
            : base(1)
        {
        }

        public override TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var stringArray = GetStringArrayParameter(ref context);

            // A count of zero joins nothing, so no ranges are returned.
            if (stringArray is null || (int)context.ParamArray[3] == 0)
            {
                return null;
            }

            int startIndex = (int)context.ParamArray[2];
            int elementCount = (int)context.ParamArray[3];

            // For ["a","bb","c"] with start 1, count 2 and separator "-", the ranges of "bb" land
            // at 0, the separator's at 2 and those of "c" at 3.
            return JoinTagRanges(ref context, tracking, 0, stringArray, startIndex, elementCount);
        }
    }
}
