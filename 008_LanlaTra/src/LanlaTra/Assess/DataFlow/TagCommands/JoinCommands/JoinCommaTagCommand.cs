/*
 * Builds the tag ranges for joining the string array in parameter 0 with a one-character
 * separator, using the shared join loop of the base class.
 */
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands.JoinCommands
{
    public class JoinCommaTagCommand : BaseJoinTagCommand
    {
        public JoinCommaTagCommand()
            : base(0) // String[] is the param
        {
        }

        public override TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var stringArray = GetStringArrayParameter(ref context);
            if (stringArray == null)
            {
                return default;
            }

            // No separator tags are passed, so only the items' own tags land: for ["ab","cd"] the
            // second item's tags shift right by 3.
            return JoinWithSeparatorTagRanges(
                tracking,
                stringArray,
                0,
                stringArray.Length,
                default,
                1);
        }
    }
}
