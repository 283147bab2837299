/*
 * Builds the tag ranges for joining only a run of a string array. Parameter 1 holds the array,
 * parameter 2 the start index and parameter 3 the item count, while parameter 0 supplies the
 * separator string and its tags.
 */
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands.JoinCommands
{
    public class JoinSubsetTagCommand : BaseJoinTagCommand
    {
        public JoinSubsetTagCommand()
            : base(1)           // String[] is param 1
        {
        }

        public override TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var stringArray = GetStringArrayParameter(ref context);
            if (stringArray == null)
            {
                return default;
            }

            var arrayCount = (int)context.ParamArray[3];
            // A zero count returns no tags before any separator or trace lookup is made.
            if (arrayCount == 0)
            {
                return default;
            }

            var startIndex = (int)context.ParamArray[2];
            return JoinTagRanges(
                ref context,
                tracking,
                0,
                stringArray,
                startIndex,
                arrayCount);
        }
    }
}
