using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Assess.DataFlow.Tracking;

namespace LanlaTra.Assess.DataFlow.TagCommands.JoinCommands
{
	/* 
	 * Method joins elements of an entire string[] with a separator between elements
	 * 
	 * Implements:
	 * String.Join( String, String[] )
	 */
    public class JoinTagCommand : BaseJoinTagCommand
    {
        public JoinTagCommand()
            : base(1)
        {
        }

        public override TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var stringArray = GetStringArrayParameter(ref context);

            if (stringArray is null)
            {
                return null;
            }

            // The separator is at parameter 0 and every array element is joined, starting at index
            // 0.
            return JoinTagRanges(ref context, tracking, 0, stringArray, 0, stringArray.Length);
        }
    }
}
