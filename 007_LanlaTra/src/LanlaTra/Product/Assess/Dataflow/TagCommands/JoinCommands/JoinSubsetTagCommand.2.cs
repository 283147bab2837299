/*
 * Computes tag ranges for joining part of a string array, reading a start from parameter 2 and a
 * bound from parameter 3 and passing both to the shared base join.
 */
using System;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Tracking;

namespace LanlaTra.Product.Assess.DataFlow.TagCommands.JoinCommands
{
    public class JoinSubsetTagCommand : BaseJoinTagCommand
    {
        public JoinSubsetTagCommand() : base(1)
        {
        }

        public override TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var toJoin = GetStringArrayParameter(ref context);
            if (toJoin == null) return null;

            var endIndex = (int)context.ParamArray[3];
            // A zero bound means nothing is joined, so no ranges are returned.
            if (endIndex == 0) return null;

            var startIndex = (int)context.ParamArray[2];
            
            return JoinTagRanges(ref context, tracking, 0, toJoin, startIndex, endIndex);
        }
    }
}
