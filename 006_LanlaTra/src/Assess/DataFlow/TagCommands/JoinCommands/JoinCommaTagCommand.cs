using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands.JoinCommands
{
    /// <summary>
    /// Tag command to handle DateFlow calculation using the JoinTagCommand class, but with a comma appended to each
    /// value.
    /// </summary>
    public class JoinCommaTagCommand : BaseJoinTagCommand
    {
        public JoinCommaTagCommand()
            : base(0) { }

        /// <summary>
        /// Each element is placed as if a one-character separator followed it. The separator itself
        /// is never tagged.
        /// </summary>
        public override TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var stringArray = GetStringArrayParameter(ref context);
            if(stringArray == null)
            {
                return null;
            }
            return JoinWithSeparatorTagRanges(tracking, stringArray, 0, stringArray.Length, null, 1);
        }
    }
}
