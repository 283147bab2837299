/*
 * Tags a join of the entire string array in parameter 1 using the char or string separator in
 * parameter 0. A null array yields null rather than empty ranges.
 */
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands.JoinCommands
{
	public class JoinTagCommand : BaseJoinTagCommand
	{

		public JoinTagCommand() : base(1)
		{
		}

		public override TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
		{
		    var result = GetStringArrayParameter(ref context);
            if (result is null)
            {
                return null;
            }

            return JoinTagRanges(ref context, tracking, 0, result, 0, result.Length);
		}
	}
}
