/*
 * Tags a join of a slice of the string array in parameter 1. The separator is parameter 0, the
 * start index is parameter 2 and the count is parameter 3.
 */
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Instrumentation;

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

            var arrayCount = (int)context.ParamArray[3];
            // A zero count yields null rather than empty ranges.
            if (arrayCount is 0)
            {
                return null;
            }
			var startIndex = (int)context.ParamArray[2];
			
			return JoinTagRanges(ref context, tracking, 0, stringArray, startIndex, arrayCount);
		}
	}
}
