using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands.JoinCommands
{
    /// <summary>
    /// Tag command to join a subset of elements in an array of strings, separated by a string separator.
    /// </summary>
    public class JoinSubsetTagCommand : BaseJoinTagCommand
    {
        public JoinSubsetTagCommand()
            : base(1) { }

        /// <summary>
        /// Parameters are taken as (separator, array, startIndex, count). A count of zero yields no
        /// map at all rather than an empty one.
        /// </summary>
        public override TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var stringArray = GetStringArrayParameter(ref context);
            if (stringArray == null)
            {
                return null;
            }
            var count = (int)context.ParamArray[3];
            if (count == 0)
            {
                return null;
            }
            var startIndex = (int) context.ParamArray[2];

            return JoinTagRanges(ref context, tracking, 0, stringArray, startIndex, count);
        }
    }
}
