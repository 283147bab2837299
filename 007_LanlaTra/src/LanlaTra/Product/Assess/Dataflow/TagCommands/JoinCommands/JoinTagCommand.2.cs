/*
 * Computes tag ranges for joining a whole string array, running the shared base join from element
 * 0 to the array's length.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Tracking;

namespace LanlaTra.Product.Assess.DataFlow.TagCommands.JoinCommands
{
    public class JoinTagCommand : BaseJoinTagCommand
    {
        public JoinTagCommand() : base(1)
        {
        }

        public override TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var toJoin = GetStringArrayParameter(ref context);
            // Without a string array parameter there is nothing to join, so no ranges are
            // returned.
            if (toJoin == null)
            {
                return null;
            }

            return JoinTagRanges(ref context, tracking, 0, toJoin, 0, toJoin.Length);
        }
    }
}
