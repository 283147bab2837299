/*
 * Tracks tags through a comma join of the string array in parameter 0: each element's ranges shift
 * right by the lengths of the earlier elements plus one per comma, so for ["ab","c"] the ranges of
 * "c" start at 3.
 */
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Assess.DataFlow.Tracking;

namespace LanlaTra.Assess.DataFlow.TagCommands.JoinCommands
{
    public class JoinCommaTagCommand : BaseJoinTagCommand
    {
        public JoinCommaTagCommand()
            : base(0)
        {
        }

        public override TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var stringArray = GetStringArrayParameter(ref context);

            // A null array has nothing to place, so no ranges are returned.
            if (stringArray is null)
            {
                return null;
            }

            // comma does not need to be traced
            return JoinWithSeparatorTagRanges(tracking, stringArray, 0, stringArray.Length, null, 1);
        }
    }
}
