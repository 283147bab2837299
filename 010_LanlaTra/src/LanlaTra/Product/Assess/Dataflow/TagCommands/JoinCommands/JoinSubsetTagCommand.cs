/*
 * Computes tag ranges for joining a slice of a string array, taken from parameter 1 with its start
 * index in parameter 2 and element count in parameter 3, leaving the work to the base class's
 * JoinTagRanges.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands.JoinCommands
{
    public class JoinSubsetTagCommand : BaseJoinTagCommand
    {
        public JoinSubsetTagCommand() : base(1)
        {
        }

        public override TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            var stringArray = GetStringArrayParameter(ref context);
            if (stringArray is null)
            {
                return null;
            }

            var count = (int)context.ParamArray[3];
            // A zero count returns null, as a missing array does.
            if (count == 0)
            {
                return null;
            }

            var startIndex = (int)context.ParamArray[2];
            return JoinTagRanges(ref context, tracking, 0, stringArray, startIndex, count);
        }
    }
}
