using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands.JoinCommands
{
    /// <summary>
    /// DataFlow tag command to handle cases such as String.Join, or other string concatination by an array of strings
    /// in which input strings are attached to a subset of the output string.
    /// </summary>
    public class JoinTagCommand : BaseJoinTagCommand
    {
        public JoinTagCommand()
            : base(1) { }

        /// <summary>
        /// Joins the whole array. The separator comes from parameter 0 and the array from parameter
        /// 1.
        /// </summary>
        public override TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var stringArray = GetStringArrayParameter(ref context);
            if (stringArray == null)
            {
                return null;
            }
            return JoinTagRanges(ref context, tracking, 0, stringArray, 0, stringArray.Length);
        }
    }
}
