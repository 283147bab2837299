/*
 * Builds the tag ranges for joining every item of the string array in parameter 1, with parameter
 * 0 as the separator whose length and tags go between items.
 */
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands.JoinCommands
{
    public class JoinTagCommand : BaseJoinTagCommand
    {
        public JoinTagCommand()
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

            // For ["ab","cd"] joined with "--", the separator's tags shift right by 2 and the
            // second item's tags by 4.
            return JoinTagRanges(
                ref context,
                tracking,
                0,
                stringArray,
                0,
                stringArray.Length);
        }
    }
}
